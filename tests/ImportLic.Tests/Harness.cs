using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Data.SqlClient;
using Xunit;

namespace ImportLic.Tests
{
    /// <summary>
    /// Runs the built program as a user does, and gives its exit code and what it printed.
    /// </summary>
    public static class ImportLicProgram
    {
        /// <summary>
        /// Runs in the temp folder, since a path that starts with '/' would be taken for a switch.
        /// </summary>
        public static (int Code, string Output) Run(params string[] args) => Start("ImportLic.dll", args, p =>
        {
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(120000), "ImportLic did not end");
            return (p.ExitCode, output);
        });

        internal static T Start<T>(string dll, IEnumerable<string> args, Func<Process, T> use)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Path.GetTempPath(),
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            return use(Process.Start(info));
        }
    }

    /// <summary>
    /// The SQL Server stand-in on a free port with a data folder of its own, for all the tests.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly Process _process;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "importlic-tests-" + Guid.NewGuid().ToString("N"));
        public int Port { get; }

        public StandInServer()
        {
            _process = ImportLicProgram.Start("SqlServer.dll", new[] { "0", _folder }, p => p);
            string line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(_process.StandardError.ReadToEnd());
            Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
        }

        /// <summary>
        /// A connection string to a new database, made from the stand-in's schema.
        /// </summary>
        public string NewDatabase() =>
            string.Format("Server=127.0.0.1,{0};Database=db{1};User ID=sa;Password=any;Encrypt=False", Port, Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            _process.Kill(true);
            _process.WaitForExit();
            Directory.Delete(_folder, true);
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandInServer> { }

    /// <summary>
    /// A test database on the stand-in, with SQL to fill and read it, and CSV files to feed the program.
    /// </summary>
    public abstract class DatabaseTest : IDisposable
    {
        protected readonly string Conn;
        private readonly List<string> _files = new List<string>();

        protected DatabaseTest(StandInServer server)
        {
            Conn = server.NewDatabase();
        }

        protected object Scalar(string sql)
        {
            using SqlConnection conn = new SqlConnection(Conn);
            conn.Open();
            using SqlCommand cmd = new SqlCommand(sql, conn);
            return cmd.ExecuteScalar();
        }

        protected int Count(string sql) => Convert.ToInt32(Scalar(sql));

        protected string Csv(params string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            _files.Add(path);
            return Path.GetFileName(path);
        }

        protected (int Code, string Output) Run(string csv, params string[] switches)
        {
            List<string> args = new List<string> { "/input", csv, "/conn", Conn };
            args.AddRange(switches);
            return ImportLicProgram.Run(args.ToArray());
        }

        public void Dispose()
        {
            foreach (string file in _files)
                File.Delete(file);
        }
    }
}
