using Xunit;
public class SmokeTests
{
	[Fact]
	public void LogsIn()
	{
		Game.NewScene();
		Game.LogIn();
		Assert.Equal(111010, ARPGNetwork.StageMaxClassID);
	}
}
