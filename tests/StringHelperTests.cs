/*
 * Checks the string helpers: surrounding and quoting text, and decorating values with an "x"
 * pattern.
 */
using Xunit;

namespace LormeDex.Tests
{
    public class StringHelperTests
    {
        [Fact]
        public void SurroundsAndQuotes()
        {
            Assert.Equal("*ab*", "ab".SurroundWith("*"));
            Assert.Equal("'ab'", "ab".Quot1());
            Assert.Equal("\"ab\"", "ab".Quot2());
        }

        [Fact]
        public void DecoratesStringsAndObjects()
        {
            Assert.Equal("[ab]", "ab".Decor("[x]"));
            Assert.Equal("<42>", 42.ToDecorString("<x>"));
        }

        [Fact]
        public void FillsPlaceholders()
        {
            // AppointX fills both {x} and {X} with the value.
            Assert.Equal("a=1, b=1", "a={x}, b={X}".AppointX(1));
            // Appoint fills only the named placeholder and leaves {x} as it is.
            Assert.Equal("name: Bo {x}", "name: {who} {x}".Appoint("who", "Bo"));
        }
    }
}
