namespace LorriVo.Common.Windows.Structures
{
    /// <summary>
    /// A four-byte truth value, as the Windows BOOL type; any value but 0 is true.
    /// </summary>
    public readonly struct SysBool
    {
        private readonly int _value;

        private SysBool(int value) => _value = value;

        public static readonly SysBool True = new SysBool(1);
        public static readonly SysBool False = new SysBool(0);

        public static implicit operator bool(SysBool value) => value._value != 0;

        public static implicit operator SysBool(bool value) => value ? True : False;

        public override string ToString() => (_value != 0).ToString();
    }
}
