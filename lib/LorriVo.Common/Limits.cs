namespace LorriVo.Common
{
    public static class Limits
    {
        /// <summary>The most elements a one-dimensional array of the runtime can hold.</summary>
        public const int MaxArrayLength = 0x7FFFFFC7;
    }
}
