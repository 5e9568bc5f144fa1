using System;
using System.IO;
using MasterService;
using Xunit;

public class RulesTests
{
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
        Assert.False(user.IsValidPassword("secret"));
        Assert.False(user.IsValidPassword(null));
        user.UserPassword = "Other";
        Assert.False(user.IsValidPassword("Secret"));
        Assert.True(user.IsValidPassword("Other"));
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
        Assert.Contains("above error repeated 2 more times", text.Substring(text.IndexOf(message)));
    }
}
