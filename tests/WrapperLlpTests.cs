/*
 * Checks WrapperLlp framing. AddWrapper surrounds text with 0x0B and 0x1C CR. DetectMessage moves
 * one complete message from the front of the buffer into message, removing it and any text before
 * it, and returns false while the last frame is still open.
 */
using System.Text;
using Xunit;

namespace talmeTor.Chameleon.Tests
{
	public class WrapperLlpTests
	{
		[Fact]
		public void FramesAndDetectsMessages()
		{
			WrapperLlp wrapper = new WrapperLlp();
			string framed = wrapper.AddWrapper("MSH|A");
			Assert.Equal("\u000BMSH|A\u001C\r", framed);

			// Stray text before the first header is dropped; a partial frame waits for more.
			StringBuilder buffer = new StringBuilder("noise" + framed + framed + "\u000BMSH|B");
			StringBuilder message = new StringBuilder();
			Assert.True(wrapper.DetectMessage(buffer, message));
			Assert.Equal("MSH|A", message.ToString());
			Assert.True(wrapper.DetectMessage(buffer, message));
			Assert.False(wrapper.DetectMessage(buffer, message));
			Assert.Equal("\u000BMSH|B", buffer.ToString());
			buffer.Append("\u001C\r");
			// Once the trailer arrives, the held frame completes and the buffer is left empty.
			Assert.True(wrapper.DetectMessage(buffer, message));
			Assert.Equal("MSH|B", message.ToString());
			Assert.Equal("", buffer.ToString());
		}
	}
}
