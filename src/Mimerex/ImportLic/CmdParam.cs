/*
 * Numbers the command parameters consecutively, starting from zero.
 */
namespace Mimerex.ImportLic
{
    public enum CmdParam
    {
        Input = 0,
        Import = 1,
        ForceImport = 2,
        Db = 3,
        Server = 4,
        Help = 5,
        Headers = 6,
        Conn = 7,
        Mode = 8,
        /// <summary>
        /// Nine matches the number of members listed before it.
        /// </summary>
        Count = 9
    }
}
