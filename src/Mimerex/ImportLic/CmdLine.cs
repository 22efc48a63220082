/*
 * Registers the nine switches this program accepts under CmdParam values and adds an indexer that
 * takes CmdParam directly.
 */
namespace Mimerex.ImportLic
{
    internal class CmdLine : Mimerex.CmdLine
    {
        public CmdLine() : base()
        {
            AddParam("input", (int)CmdParam.Input);
            AddParam("import", (int)CmdParam.Import);
            // Typed on the command line as -force but read back as CmdParam.ForceImport.
            AddParam("force", (int)CmdParam.ForceImport);
            AddParam("db", (int)CmdParam.Db);
            AddParam("server", (int)CmdParam.Server);
            AddParam("help", (int)CmdParam.Help);
            AddParam("headers", (int)CmdParam.Headers);
            AddParam("conn", (int)CmdParam.Conn);
            AddParam("mode", (int)CmdParam.Mode);
        }

        public Mimerex.CmdLine.CmdLineParameter this[CmdParam cmdParam] => base[(int)cmdParam];
    }
}
