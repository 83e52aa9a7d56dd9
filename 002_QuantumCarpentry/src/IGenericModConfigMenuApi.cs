/*
 * Declares the configuration-menu API that SMAPI can map another mod's exposed API onto. Every
 * call takes this mod's manifest to identify whose menu is changed. Options use getter and setter
 * delegates, so the menu reads and writes live values, and labels are delegates evaluated when
 * shown.
 */
using System;
using StardewModdingAPI;

namespace QuantumCarpentry;

public interface IGenericModConfigMenuApi
{
    /// <summary>
    /// The reset and save callbacks are given once per mod, and titleScreenOnly defaults to false.
    /// </summary>
    void Register(IManifest mod, Action reset, Action save, bool titleScreenOnly = false);

    void Unregister(IManifest mod);

    void AddSectionTitle(IManifest mod, Func<string> text, Func<string>? tooltip = null);

    void AddParagraph(IManifest mod, Func<string> text);

    void AddBoolOption(
        IManifest mod,
        Func<bool> getValue,
        Action<bool> setValue,
        Func<string> name,
        Func<string>? tooltip = null,
        string? fieldId = null);

    /// <summary>
    /// Bounds and step are optional; formatValue turns the stored int into the text that is
    /// displayed.
    /// </summary>
    void AddNumberOption(
        IManifest mod,
        Func<int> getValue,
        Action<int> setValue,
        Func<string> name,
        Func<string>? tooltip = null,
        int? min = null,
        int? max = null,
        int? interval = null,
        Func<int, string>? formatValue = null,
        string? fieldId = null);

    void AddTextOption(
        IManifest mod,
        Func<string> getValue,
        Action<string> setValue,
        Func<string> name,
        Func<string>? tooltip = null,
        string[]? allowedValues = null,
        Func<string, string>? formatAllowedValue = null,
        string? fieldId = null);

    void AddKeybind(
        IManifest mod,
        Func<SButton> getValue,
        Action<SButton> setValue,
        Func<string> name,
        Func<string>? tooltip = null,
        string? fieldId = null);

    void SetTitleScreenOnlyForNextOptions(IManifest mod, bool titleScreenOnly);

    void OnFieldChanged(IManifest mod, Action<string, object> onChange);

    void OpenModMenu(IManifest mod);
}
