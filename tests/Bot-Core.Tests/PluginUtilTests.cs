/*
 * Checks how PluginUtil.ArgV splits argument strings and how PluginUtil.Parser cuts pipelines,
 * pinning down the part that blanks, quotes, backslashes and nested parentheses play in where a
 * split falls.
 */
using Xunit;

namespace Bot_Core.Tests
{
	// The rules that command lines are split by.
	public class PluginUtilTests
	{
		[Fact]
		public void ArgVSplitsOnBlanksAndUnquotesAndUnescapes()
		{
			Assert.Equal(new[] { "a", "b", "c" }, PluginUtil.ArgV("a b\tc"));
			Assert.Equal(new[] { "hi", "echo hello | shout" }, PluginUtil.ArgV("hi \"echo hello | shout\""));
			Assert.Equal(new[] { "say", "\"x", "y\"" }, PluginUtil.ArgV("say \\\"x y\\\""));
			// An escaped blank keeps "a b" as one argument, and a trailing backslash with nothing
			// after it stays as it is.
			Assert.Equal(new[] { "a b", "c\\" }, PluginUtil.ArgV("a\\ b c\\"));
		}

		[Fact]
		public void ParserGroupsSeparatorsInQuotesAndParentheses()
		{
			string[] operators = { "()", "\"" };
			char[] pipe = { '|' };

			Assert.Equal(new[] { "echo \"a | b\" ", " say" }, PluginUtil.Parser("echo \"a | b\" | say", '\\', false, operators, pipe));
			Assert.Equal(new[] { "echo (a | (b | c)) ", " say" }, PluginUtil.Parser("echo (a | (b | c)) | say", '\\', false, operators, pipe));
			Assert.Equal(new[] { "a \\| b", "c" }, PluginUtil.Parser("a \\| b|c", '\\', false, operators, pipe));
			// With the fourth argument true, the outer parentheses are dropped and escaped quotes
			// lose their backslashes. With false, as in the line above, the backslash is kept.
			Assert.Equal(new[] { "a b | \"c\"", "d\\" }, PluginUtil.Parser("(a b | \\\"c\\\")|d\\", '\\', true, operators, pipe));
		}
	}
}
