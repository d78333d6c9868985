/*
 * Two parameterless operations that write and read a file.
 */
namespace Normevex.Core.Interfaces
{
    public interface IBufferedData
    {
        void WriteFile();
        void ReadFile();
    }
}
