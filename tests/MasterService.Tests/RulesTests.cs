using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MasterService;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// Versions compare part by part as numbers: 4.10 is above 4.9, 10.0 is above 2.0, and 4.5
    /// equals 4.50. A longer version that starts with the minimum passes, but 5.1 is below 5.1.2.
    /// With no minimum, any version passes, a missing one included. With a minimum, a missing
    /// version fails.
    /// </summary>
    [Theory]
    [InlineData(null, "1.0", true)]
    [InlineData("4.5", "4.50", true)]
    [InlineData("4.10", "4.9", false)]
    [InlineData("5.1", "5.1", true)]
    [InlineData("5.1", "5.1.1", true)]
    [InlineData("5.1.2", "5.1", false)]
    [InlineData("2.0", "10.0", true)]
    [InlineData("2.0", null, false)]
    public void AppAndTemplateSupportVersionsFromTheirMinVersion(string minVersion, string version, bool supported)
    {
        // App and ResellerTemplate must keep the same rule; each case runs against both.
        App app = new App(1, "app", "help", "desc", true, false, 0, minVersion);
        ResellerTemplate template = new ResellerTemplate(1, 2, "url", minVersion, 0, 0, 0);
        Assert.Equal(supported, app.isSupported(version));
        Assert.Equal(supported, template.isSupported(version));
    }

    [Fact]
    public void BusinessUserPasswordMustMatchExactly()
    {
        BusinessUserInfo user = new BusinessUserInfo("Someone@mail.example", "Secret", 5, 1, 1);
        Assert.True(user.IsValidPassword("Secret"));
        // The password match is case-sensitive.
        Assert.False(user.IsValidPassword("secret"));
        Assert.False(user.IsValidPassword(null));
        user.UserPassword = "Other";
        Assert.False(user.IsValidPassword("Secret"));
        Assert.True(user.IsValidPassword("Other"));
        // A missing stored password matches nothing, a missing given one included.
        Assert.False(new BusinessUserInfo("nobody", null, 5, 1, 1).IsValidPassword(null));
    }

    [Fact]
    public void LogWritesARepeatedErrorOnceAndCountsTheRest()
    {
        // Under MONO_IOMAP the log's files open mapped to real folders, which Log doesn't make.
        Directory.CreateDirectory("C:/log/dev/MasterService/errors");
        string message = "rate limit test " + Guid.NewGuid();
        Log.Error(message);
        Log.Error(message);
        Log.Error(message);
        Log.Error(message + " other");

        string file = @"C:\log\" + (System.Configuration.ConfigurationManager.AppSettings["Environment"] ?? "dev") + @"\MasterService\errors\" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
        string text = File.ReadAllText(file);
        // The first error, then the different one: the two repeats are only counted.
        Assert.Equal(2, text.Split(new[] { message }, StringSplitOptions.None).Length - 1);
        // The count note has to come after the first copy of the message.
        Assert.Contains("above error repeated 2 more times", text.Substring(text.IndexOf(message)));
    }

    [Fact]
    public void LogKeepsEveryLineWrittenAtTheSameMoment()
    {
        // Made for the same MONO_IOMAP reason as in the errors test.
        Directory.CreateDirectory("C:/log/dev/MasterService/thread");
        string message = "concurrent log test " + Guid.NewGuid();
        // 200 writes at once. All 200 lines must be in the file, none lost to the file being busy.
        Parallel.For(0, 200, i => Log.Info(message));
        string file = @"C:\log\" + (System.Configuration.ConfigurationManager.AppSettings["Environment"] ?? "dev") + @"\MasterService\thread\" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
        Assert.Equal(200, File.ReadAllText(file).Split(new[] { message }, StringSplitOptions.None).Length - 1);
    }

    [Fact]
    public void LogCleanupKeepsTheNewestTenFilesOfBothFolders()
    {
        Log.Info("log cleanup test");
        // Private static fields, read and set by name. Renaming them in Log breaks this test, and
        // the finally puts them back so later logs go to the real folders.
        FieldInfo threadDir = typeof(Log).GetField("_threadDir", BindingFlags.Static | BindingFlags.NonPublic);
        FieldInfo errorsDir = typeof(Log).GetField("_errorsDir", BindingFlags.Static | BindingFlags.NonPublic);
        object[] saved = { threadDir.GetValue(null), errorsDir.GetValue(null) };
        string root = Path.Combine(Path.GetTempPath(), "log-cleanup-" + Guid.NewGuid());
        try
        {
            foreach (string folder in new[] { "thread", "errors" })
            {
                Directory.CreateDirectory(Path.Combine(root, folder));
                // Twelve files a folder, with names in date order: keeping the newest ten drops 01
                // and 02.
                for (int day = 1; day <= 12; day++)
                    File.WriteAllText(Path.Combine(root, folder, "2020-01-" + day.ToString("00") + ".txt"), "old");
            }
            threadDir.SetValue(null, Path.Combine(root, "thread"));
            errorsDir.SetValue(null, Path.Combine(root, "errors"));
            // With the last cleanup at MinValue, the next write starts a cleanup at once.
            typeof(Log).GetField("_lastCleanup", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, DateTime.MinValue);

            Log.Info("a line that starts the cleanup");
            Assert.Equal(10, Directory.GetFiles(Path.Combine(root, "thread")).Length);
            Assert.Equal(10, Directory.GetFiles(Path.Combine(root, "errors")).Length);
            Assert.False(File.Exists(Path.Combine(root, "errors", "2020-01-02.txt")));
            Assert.True(File.Exists(Path.Combine(root, "errors", "2020-01-03.txt")));
        }
        finally
        {
            threadDir.SetValue(null, saved[0]);
            errorsDir.SetValue(null, saved[1]);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void SqlRecordsItsLongestOpenUnderALock()
    {
        Site.Enter();
        object maxLock = typeof(Sql).GetField("_maxConnectionTimeLock", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        Task<Npgsql.NpgsqlConnection> open;
        lock (maxLock)
        {
            open = Task.Run(() => Sql.openConnection());
            // The open waits for the lock to record its time.
            Assert.False(open.Wait(3000));
        }
        Assert.True(open.Wait(10000));
        Assert.NotNull(open.Result);
        Sql.closeConnection(open.Result);
        Assert.Matches(@"Max: [0-9]+ms", Sql.GetConnectionStats());
    }

    [Fact]
    public void SqlBreakerOpensAgainWhenTheTryAfterItsCooldownFails()
    {
        Site.Enter();
        FieldInfo port = typeof(Sql).GetField("m_postgresPort", BindingFlags.Static | BindingFlags.NonPublic);
        FieldInfo failures = typeof(Sql).GetField("_consecutiveFailures", BindingFlags.Static | BindingFlags.NonPublic);
        FieldInfo openUntil = typeof(Sql).GetField("_circuitOpenUntil", BindingFlags.Static | BindingFlags.NonPublic);
        object savedPort = port.GetValue(null);
        try
        {
            // The breaker is open and its cooldown is over; the database can't be reached.
            port.SetValue(null, 1);
            failures.SetValue(null, 5);
            openUntil.SetValue(null, DateTime.Now.AddSeconds(-1));
            Assert.Null(Sql.openConnection());
            // The failed try must push the open-until time past now again.
            Assert.True((DateTime)openUntil.GetValue(null) > DateTime.Now);
        }
        finally
        {
            port.SetValue(null, savedPort);
            // Reset so the breaker doesn't block the opens of later tests.
            failures.SetValue(null, 0);
            openUntil.SetValue(null, DateTime.MinValue);
        }
    }
}
