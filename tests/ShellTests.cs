using UnityEngine;
using Xunit;

namespace RepoGeral.Tests
{
    public class ShellTests : PluginTest
    {
        [Fact]
        public void F8OpensThePanelOnHomeAndEscClosesIt()
        {
            Run("level", "key F8", "frames 2");
            Assert.Contains("Tudo à mão", Screen);
            Assert.True(Cursor.visible);
            Run("key Escape", "frames 2");
            Assert.DoesNotContain("Editar atalhos", Screen);
        }
    }
}
