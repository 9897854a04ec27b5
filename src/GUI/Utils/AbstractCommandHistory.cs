/*
 * Defines a command history that can be read at its cursor, stepped up or down, reset, appended
 * to, and closed or reopened.
 */
namespace LorriVo.Windows.GUI.Utils
{
    internal abstract class AbstractCommandHistory
    {
        public abstract string Current();

        public abstract string Up();

        public abstract string Down();

        public abstract void Reset();

        public abstract void Record(string command);

        public abstract void Close();

        public abstract void Reopen();
    }
}
