using UnityEngine;
using Xunit;

public class BootTests
{
    [Fact]
    public void BootRunsTheShippedBootstrapAndReportsNetErrorWhenTheGateFails()
    {
        TestGame.Reset();
        using (new LocalHttpServer().AsProxy())
        {
            var boot = new GameObject("GameEngine");
            boot.AddComponent<GameEngine>();
            boot.AddComponent<TouchMgr>();
            TestGame.Frames(3);
        }
        Assert.True(TestGame.Logged("LUA: check version:\tnetError"));
        Assert.NotNull(GameEngine.GetLuaEnv());
    }
}
