using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using Callabex.SqlServerDependency.Stubs;
using Xunit;

namespace Callabex.SqlServerDependency.Tests
{
    // The program's jobs, run against the SQL Server stand-in from stubs/.
    public class QueryNotificationTests
    {
        private static readonly String Built = typeof(Program).Assembly.Location;
        private static readonly String ConnectionString = ConfigurationManager.OpenExeConfiguration(Built).ConnectionStrings.ConnectionStrings["MyConnection"].ConnectionString;
        private readonly BlockingCollection<SqlNotificationEventArgs> Events = new BlockingCollection<SqlNotificationEventArgs>();

        static QueryNotificationTests() => SqlServerStandIn.Start(int.Parse(ConnectionString.Split(',', ';')[1]));

        private QueryNotification Watch(String Select)
        {
            QueryNotification Notifier = new QueryNotification(ConnectionString, Select);
            Notifier.OnChange += (sender, e) => Events.Add(e);
            return Notifier;
        }

        // Runs the statement, then gives the next notification, or null if none comes.
        private SqlNotificationEventArgs Change(String Sql)
        {
            using (SqlConnection Conn = new SqlConnection(ConnectionString))
            {
                Conn.Open();
                new SqlCommand(Sql, Conn).ExecuteNonQuery();
            }
            // If no event arrives within 3000 ms, TryTake returns false and leaves e null.
            Events.TryTake(out SqlNotificationEventArgs e, 3000);
            return e;
        }

        [Fact]
        public void StartPrintsBannerAndEndsOnAKey()
        {
            // script gives the program a pseudo-terminal, so its key read works while its input
            // and output are piped here.
            Process P = Process.Start(new ProcessStartInfo("script", "-qec \"dotnet " + Built + "\" /dev/null") { RedirectStandardInput = true, RedirectStandardOutput = true });
            while (!P.StandardOutput.ReadLine().Contains("press any key")) { }
            P.StandardInput.Write("x");
            P.StandardInput.Flush();
            Assert.True(P.WaitForExit(10000));
            Assert.Equal(0, P.ExitCode);
        }

        [Fact]
        public void WatchReportsEachChange()
        {
            using (Watch("SELECT [UserID], [Username], [Password] FROM dbo.[Users];"))
            {
                SqlNotificationEventArgs e = Change("UPDATE dbo.Users SET Username = 'b'");
                Assert.Equal((SqlNotificationSource.Data, SqlNotificationType.Change, SqlNotificationInfo.Update), (e.Source, e.Type, e.Info));
                Assert.Equal(SqlNotificationInfo.Insert, Change("INSERT INTO dbo.Users VALUES (1, 'a', 'b')").Info);
            }
        }

        [Fact]
        public void InvalidIsReportedOnce()
        {
            using (Watch("SELECT * FROM dbo.Users"))
            {
                Assert.Equal(SqlNotificationInfo.Invalid, Change("DELETE FROM dbo.Users").Info);
                Assert.False(Events.TryTake(out _, 3000));
            }
        }

        [Fact]
        public void DisposeStopsForwarding()
        {
            QueryNotification Notifier = Watch("SELECT [UserID] FROM dbo.Users");
            Notifier.Dispose();
            // A second Dispose must not throw.
            Notifier.Dispose();
            Assert.Null(Change("DELETE FROM dbo.Users"));
        }

        [Fact]
        public void MissingConnectionStringThrows()
        {
            Assert.Throws<NullReferenceException>(() => Program.Main(new String[0]));
        }
    }
}
