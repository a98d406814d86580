using UnityEngine;
using ValheimUnified;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartInstallsEveryModuleAndWritesTheSettingsFile()
    {
        Host.Start();
        Assert.True(Host.Logged("ValheimUnified 0.12.5; target=Valheim 1.0.17; independent modules initialized."));
        Assert.All(Modules.All.Values, m => { Assert.Null(m.Fault); Assert.True(m.Installed, m.Name); });
        Assert.True(File.Exists(Host.Config));
        Assert.True(Directory.Exists(Host.Rules));
        Engine.Frames(3);
        Assert.Empty(Engine.Exceptions);
    }
}
