namespace Mimerex.ImportLic
{
    internal class CmdLine : Mimerex.CmdLine
    {
        public CmdLine() : base()
        {
            // Each switch is keyed by its CmdParam value; a duplicate name or key makes this
            // constructor throw.
            AddParam("input", (int)CmdParam.ParInputDir);
            AddParam("import", (int)CmdParam.ParImportDir);
            AddParam("force", (int)CmdParam.ParForce);
            AddParam("db", (int)CmdParam.ParDatabaseName);
            AddParam("server", (int)CmdParam.ParServer);
            AddParam("help", (int)CmdParam.ParHelp);
            AddParam("headers", (int)CmdParam.ParHeaders);
            AddParam("conn", (int)CmdParam.ParSqlConnectionString);
            AddParam("mode", (int)CmdParam.ParMode);
        }

        public Mimerex.CmdLine.CmdLineParameter this[CmdParam cmdParam] => base[(int)cmdParam];
    }
}
