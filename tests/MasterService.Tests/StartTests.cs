using MasterService;
using Xunit;

public class StartTests
{
    [Fact]
    public void ApplicationStartSetsEveryEntryAndLogsIt()
    {
        Site.Enter();
        foreach (string name in new[] { "masterDir", "masterResourceDir", "facebookToken", "eventViewer", "uniKey", "dataConnection", "cryptoManager" })
            Assert.NotNull(Site.Application[name]);
        Assert.Same(Site.Application["eventViewer"], AccountService.m_eventViewer);
        Assert.True(Site.EventLogHas(Site.OwnEventLog, "Application_Start"));
        Assert.False(((UniKey)Site.Application["uniKey"]).IsPresent());
        Assert.Equal(1, Site.Data.providerId);
        Assert.Equal("127.0.0.1:8080", Site.Data.masterDomain);
        Assert.True(Site.Data.TestDB());
    }
}
