using Xunit;

namespace XMailAdminProxy.Tests
{
	/// <summary>
	/// Tests of the CTRL protocol layer.
	/// </summary>
	public class XMLayerTests
	{
		[Fact]
		public void ExecuteCommandWithoutConnectionRaisesXMailException()
		{
			XMLayer layer = new XMLayer("admin", "secret", "127.0.0.1", 1);

			XMailException x = Assert.Throws<XMailException>(() => layer.ExecuteCommand("domainlist"));

			Assert.Equal(Constants.streamClosed, x.Message);
		}
	}
}
