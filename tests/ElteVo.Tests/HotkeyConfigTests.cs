using ElteVo.Core.Models;
using Xunit;

namespace ElteVo.Tests;

public class HotkeyConfigTests
{
    [Fact]
    public void ToString_ListsModifiersInFixedOrderThenNamesTheKey()
    {
        // Win | Alt | Shift | Ctrl, given in the opposite bit order to the text.
        Assert.Equal("Ctrl+Shift+Alt+Win+P", new HotkeyConfig { Key = 0x50, Modifier = 0x000F }.ToString());
        Assert.Equal("Alt+Print Screen", new HotkeyConfig { Key = 0x2C, Modifier = 0x0001 }.ToString());
        Assert.Equal("Shift+F1", new HotkeyConfig { Key = 0x70, Modifier = 0x0004 }.ToString());
        Assert.Equal("F24", new HotkeyConfig { Key = 0x87, Modifier = 0 }.ToString());
        Assert.Equal("Ctrl+Key(0x31)", new HotkeyConfig { Key = 0x31, Modifier = 0x0002 }.ToString());
    }
}
