using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;

namespace CommonLib.Tests
{
    /// <summary>
    /// Starts stubs/SqlServerStub, SQL Server's stand-in, on the port that App.config's connStr names,
    /// with a fresh database file, and ends it after the tests
    /// </summary>
    public class SqlServerStubFixture : IDisposable
    {
        private Process m_Stub;
        private string m_DatabaseFile = Path.Combine(Path.GetTempPath(), "CommonLib.Tests." + Guid.NewGuid().ToString("N") + ".db");

        public SqlServerStubFixture()
        {
            string DataSource = new SqlConnectionStringBuilder(ConnStr.connStr).DataSource;
            string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            string Configuration = Path.GetFileName(Path.GetDirectoryName(Bin));
            string StubDll = Path.GetFullPath(Path.Combine(Bin, "../../../../../stubs/SqlServerStub/bin", Configuration, "net10.0/SqlServerStub.dll"));
            ProcessStartInfo Start = new ProcessStartInfo("dotnet", string.Format("\"{0}\" {1} \"{2}\"", StubDll, DataSource.Substring(DataSource.IndexOf(',') + 1), m_DatabaseFile));
            Start.UseShellExecute = false;
            Start.RedirectStandardOutput = true;
            m_Stub = Process.Start(Start);
            // it writes its first line once it listens
            if (m_Stub.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("SqlServerStub did not start: " + StubDll);
        }

        public void Dispose()
        {
            m_Stub.Kill();
            m_Stub.WaitForExit();
            File.Delete(m_DatabaseFile);
        }
    }
}
