/*
 * Maps named command-line switches to caller-chosen integer ids and parses arguments into them.
 * Switches must be registered with AddParam before Parse runs. Parse then marks the shared
 * CmdLineParameter objects present and stores the value following each switch, and the lookup
 * members read those same objects back by id. Parse errors surface as CmdLineException, while a
 * clashing registration throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;

namespace Mimerex
{
    public class CmdLine : IDisposable
    {
        public class CmdLineParameter
        {
            public bool IsPresent = false;
            public string Value = null;
            public string Name = "";
            internal CmdLineParameter() { }
        }

        private Dictionary<int, CmdLineParameter> _cmdLineParams = new Dictionary<int, CmdLineParameter>();

        public CmdLine()
        {
        }

        public void AddParam(string param, int cmd)
        {
            // Rejects a reused id or a name comparing equal to a registered one, before anything
            // is added.
            foreach (KeyValuePair<int, CmdLineParameter> kvp in _cmdLineParams)
                if (kvp.Key == cmd || kvp.Value.Name.CompareTo(param) == 0)
                    throw new System.InvalidOperationException();

            CmdLineParameter p = new CmdLineParameter();
            p.Name = param;
            _cmdLineParams.Add(cmd, p);
        }

        public void Parse(string[] cmdline)
        {
            CmdLineParameter currParam = null;

            foreach (string arg in cmdline)
            {
                // An argument starting with '-' or '/' is a switch, and the rest of it, e.g.
                // "input" from "-input", is matched against registered names; empty arguments fall
                // through to value handling.
                if (arg.Length > 0 && (arg[0] == '-' || arg[0] == '/'))
                {
                    bool ok = false;
                    string name = arg.Substring(1);
                    foreach (CmdLineParameter param in _cmdLineParams.Values)
                    {
                        if (name.CompareTo(param.Name) == 0)
                        {
                            // IsPresent is never reset, so naming the same switch twice in one
                            // parse is an error.
                            if (param.IsPresent)
                                throw new CmdLineException(string.Format("Error: multiple definition of '{0}'", name));
                            param.IsPresent = true;
                            currParam = param;
                            ok = true;
                            break;
                        }
                    }
                    if (!ok)
                        throw new CmdLineException(string.Format("Error: unknown parameter '{0}'", name));
                    continue;
                }

                // A value is accepted only directly after a switch, and currParam is cleared once
                // it is used, so each switch takes at most one value: "-input a b" fails on "b".
                if (currParam == null)
                    throw new CmdLineException(string.Format("Error: unbound value '{0}'", arg));

                currParam.Value = arg;
                currParam = null;
            }
        }

        /// <summary>
        /// An unregistered id throws KeyNotFoundException from the dictionary, and a switch given
        /// without a value leaves Value null.
        /// </summary>
        public bool IsPresent(int cmd)
        {
            return _cmdLineParams[cmd].IsPresent;
        }

        public string GetStringValue(int cmd)
        {
            return _cmdLineParams[cmd].Value;
        }

        public CmdLine.CmdLineParameter this[int cmd]
        {
            get
            {
                return _cmdLineParams[cmd];
            }
        }

        public void Dispose()
        {            
        }
    }
}
