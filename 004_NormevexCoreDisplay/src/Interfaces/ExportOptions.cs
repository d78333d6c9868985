/*
 * Lists export kinds, numbered explicitly from one to seven; no member has the value zero.
 */
namespace Normevex.CoreDisplay.Interfaces
{
    public enum ExportOptions
    {
        Configuration = 1,
        Data = 2,
        Audit = 3,
        Report = 4,
        Csv = 5,
        Validation = 6,
        Custom = 7
    }
}
