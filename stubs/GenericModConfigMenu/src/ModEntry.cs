// Stand-in for Generic Mod Config Menu (spacechase0.GenericModConfigMenu): keeps each mod's registered options; console commands list them and set one (or reset all), then save as the menu's Save button does.
using StardewModdingAPI;
using StardewModdingAPI.Framework;

namespace GenericModConfigMenu
{
    public class ModEntry : Mod
    {
        private readonly Api api = new();

        public override void Entry(IModHelper helper)
        {
            helper.ConsoleCommands.Add("gmcm_list", "gmcm_list: shows every mod's config menu and its options", (_, _) => this.api.List());
            helper.ConsoleCommands.Add("gmcm_set", "gmcm_set <mod id> <option name> <value>: sets an option and saves the mod's config", (_, args) => this.api.Set(args[0], args[1], args[2]));
            helper.ConsoleCommands.Add("gmcm_reset", "gmcm_reset <mod id>: resets a mod's options to their defaults and saves, as the menu's Reset then Save buttons do", (_, args) => this.api.Reset(args[0]));
        }

        public override object GetApi() => this.api;
    }

    /// <summary>The API that mods reach through the mod registry; only the members the parts call.</summary>
    public class Api
    {
        private readonly Dictionary<string, ModMenu> menus = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// titleScreenOnly is ignored, so the menu is kept whatever it says; in Generic Mod Config
        /// Menu it limits the menu to the title screen.
        /// </summary>
        public void Register(IManifest mod, Action reset, Action save, bool titleScreenOnly = false) => this.menus[mod.UniqueID] = new ModMenu(mod, reset, save, new List<Option>());

        /// <summary>
        /// The tooltip is dropped here, as it is for bool and keybind options; Generic Mod Config
        /// Menu shows it when the option is hovered.
        /// </summary>
        public void AddSectionTitle(IManifest mod, Func<string> text, Func<string>? tooltip = null) => this.menus[mod.UniqueID].Options.Add(new Option(() => $"== {text()} ==", null, null));

        public void AddParagraph(IManifest mod, Func<string> text) => this.menus[mod.UniqueID].Options.Add(new Option(text, null, null));

        public void AddBoolOption(IManifest mod, Func<bool> getValue, Action<bool> setValue, Func<string> name, Func<string>? tooltip = null, string? fieldId = null)
            => this.menus[mod.UniqueID].Options.Add(new Option(name, () => getValue(), value => setValue(bool.Parse(value))));

        public void AddKeybind(IManifest mod, Func<SButton> getValue, Action<SButton> setValue, Func<string> name, Func<string>? tooltip = null, string? fieldId = null)
            => this.menus[mod.UniqueID].Options.Add(new Option(name, () => getValue(), value => setValue(Enum.Parse<SButton>(value, true))));

        public void List()
        {
            foreach (ModMenu menu in this.menus.Values)
            {
                HostOutput.Print("Menu", $"{menu.Mod.Name} ({menu.Mod.UniqueID})");
                foreach (Option option in menu.Options)
                    HostOutput.Print("Menu", option.Get == null ? $"  {option.Name()}" : $"  {option.Name()}: {option.Get()}");
            }
        }

        public void Set(string modId, string optionName, string value)
        {
            if (!this.menus.TryGetValue(modId, out ModMenu? menu) || menu.Options.FirstOrDefault(o => o.Set != null && string.Equals(o.Name(), optionName, StringComparison.OrdinalIgnoreCase)) is not { } option)
            {
                HostOutput.Print("Menu", $"No option '{optionName}' for {modId}.");
                return;
            }
            option.Set!(value);
            menu.Save();
            HostOutput.Print("Menu", $"{menu.Mod.Name}: {option.Name()} = {option.Get!()} (saved)");
        }

        public void Reset(string modId)
        {
            ModMenu menu = this.menus[modId];
            menu.Reset();
            menu.Save();
            HostOutput.Print("Menu", $"{menu.Mod.Name}: options reset (saved)");
        }

        private record ModMenu(IManifest Mod, Action Reset, Action Save, List<Option> Options);

        private record Option(Func<string> Name, Func<object>? Get, Action<string>? Set);
    }
}
