// Stand-in for the menu plugin's API, handed in under the capability "menu:nfcore".
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Menu;

namespace MenuManager;

public interface IMenuApi
{
    IMenu GetMenu(string title);
}

public class MenuApi : IMenuApi
{
    public IMenu GetMenu(string title) => new ApiMenu(title);

    private sealed class ApiMenu(string title) : BaseMenu(title)
    {
        public override void Open(CCSPlayerController player) => Show(player, "menu api");
    }
}
