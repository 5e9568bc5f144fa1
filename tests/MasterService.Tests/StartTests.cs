using System;
using System.Reflection;
using System.Web;
using MasterService;
using Xunit;

public class StartTests
{
    [Fact]
    public void ApplicationStartSetsEveryEntryAndLogsIt()
    {
        Site.Enter();
        // Every Application entry that Application_Start sets.
        foreach (string name in new[] { "masterDir", "masterResourceDir", "facebookToken", "eventViewer", "uniKey", "dataConnection", "cryptoManager" })
            Assert.NotNull(Site.Application[name]);
        // The static viewer must be the same object as the Application entry.
        Assert.Same(Site.Application["eventViewer"], AccountService.m_eventViewer);
        Assert.True(Site.EventLogHas(Site.OwnEventLog, "Application_Start"));
        // No dongle is present in tests.
        Assert.False(((UniKey)Site.Application["uniKey"]).IsPresent());
        Assert.Equal(1, Site.Data.providerId);
        Assert.Equal("127.0.0.1:8080", Site.Data.masterDomain);
        Assert.True(Site.Data.TestDB());
    }

    [Fact]
    public void LifecycleEventsReachTheEventLogUnderTheirOwnNames()
    {
        Site.Enter();
        // Only entries from the last second count, so events logged before this test can't satisfy
        // the checks below.
        DateTime since = DateTime.Now.AddSeconds(-1);
        Global global = new Global();
        // HttpApplication's private context field is set so the handlers see the current request.
        // This depends on that field's name in System.Web.
        typeof(HttpApplication).GetField("context", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(global, HttpContext.Current);

        Raise(global, "Session_Start");
        Raise(global, "Session_End");
        // No error pending: nothing to log.
        Raise(global, "Application_Error");
        string error = "lifecycle error " + Guid.NewGuid();
        HttpContext.Current.AddError(new InvalidOperationException(error));
        Raise(global, "Application_Error");
        // Application_Error clears the error after logging it.
        Assert.Null(HttpContext.Current.Error);
        Raise(global, "Application_End");

        Assert.True(Site.EventLogHas(Site.OwnEventLog, "Application_Start"));
        foreach (string name in new[] { "Session_Start", "Session_End", error, "Application_End" })
            Assert.True(Site.EventLogHas(Site.OwnEventLog, name, since), name);
    }

    static void Raise(Global i_global, string i_event)
    {
        // The handlers are non-public instance methods taking a sender and EventArgs.
        typeof(Global).GetMethod(i_event, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(i_global, new object[] { i_global, EventArgs.Empty });
    }
}
