using System.Threading.Tasks;
using LorriVo.Common.Text;

namespace LorriVo.Common.IO
{
    /// <summary>
    /// Reads a stream line by line.
    /// </summary>
    public interface IStreamReader
    {
        /// <summary>The next line without its line break, or null at the end of the stream.</summary>
        Task<StringBase?> ReadLineAsStringBaseAsync();
    }
}
