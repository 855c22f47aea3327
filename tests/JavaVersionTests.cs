using System.Reflection;
using GalnoTix.Components;
using Xunit;

namespace GalnoTix.Tests
{
    // RunJar's rule for a usable Java (1.8 or newer), which picks the message a failed start shows.
    public class JavaVersionTests
    {
        [Theory]
        [InlineData("openjdk version \"17.0.21\" 2026-10-20", true)]
        [InlineData("java version \"1.8.0_381\"", true)]
        [InlineData("java version \"1.7.0_80\"", false)]
        [InlineData("1.8", true)]
        [InlineData("1.7", false)]
        [InlineData("", false)]
        public void CheckJavaVersionWithRegex_AcceptsJava8AndNewer(string version, bool expected)
        {
            var check = typeof(Utils).GetMethod("CheckJavaVersionWithRegex", BindingFlags.NonPublic | BindingFlags.Static);

            Assert.Equal(expected, check.Invoke(null, new object[] { version }));
        }
    }
}
