/*
 * Sets up fonts and language once, in the static constructor that runs when a member is first
 * used. It fills the font dictionary from the bundled font resources and then the installed fonts.
 * It picks the culture from saved settings or from the system and makes it every element's default
 * language. Finally it stores the font family name in view settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using DicomEditor.Utility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Application = System.Windows.Application;

namespace DicomEditor.Views.Utility;

public static class ViewUtility
{
    /// <summary>
    /// Keyed by culture name; LoadFonts only ever adds a zh-CN entry.
    /// </summary>
    public static readonly Dictionary<string, FontFamily> DefaultFontFamilyDictionary;

    private static readonly string FontFamilyName;

    private static readonly string ZhCn;

    static ViewUtility()
    {
        DefaultFontFamilyDictionary = new Dictionary<string, FontFamily>();
        FontFamilyName = "Source Han Sans SC VF";
        ZhCn = "zh-CN";
        LoadFonts();
        // With no saved culture, the system tag is saved but the thread cultures are left as they
        // are; a saved culture is applied to both thread cultures instead.
        if (Properties.Settings.Default.CultureInfo == "")
        {
            var ietfLanguageTag = CultureInfo.CurrentCulture.IetfLanguageTag;
            // A system culture of zh-CN is saved, and used as the element language below, as
            // zh-Hans-CN.
            if (ietfLanguageTag == ZhCn)
            {
                ietfLanguageTag = "zh-Hans-CN";
            }

            Properties.Settings.Default.CultureInfo = ietfLanguageTag;
        }
        else
        {
            var cultureInfo = new CultureInfo(Properties.Settings.Default.CultureInfo);
            Thread.CurrentThread.CurrentCulture = cultureInfo;
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
        }

        // OverrideMetadata throws if called twice for the same type, so this must stay in the
        // static constructor; it gives every FrameworkElement the saved language as its default.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(Properties.Settings.Default.CultureInfo)));
        Properties.ViewSettings.Default.FontFamily = FontFamilyName;
    }

    public static void LoadFonts()
    {
        var logger = ActivatorUtilities.GetServiceOrCreateInstance<ILogger>(ServiceProviderFactory.ServiceProvider);
        // Clearing first lets LoadFonts run again without duplicate-key errors from Add.
        DefaultFontFamilyDictionary.Clear();
        // Bundled fonts are searched first, and Add throws on a duplicate key, so at most one
        // resource family may carry the name.
        foreach (var fontFamily in Fonts.GetFontFamilies(new Uri("pack://application:,,,/DicomEditor;component/Resources/Fonts/"), ""))
        {
            logger.LogInformation("Font found from resource: " + fontFamily.Source);
            if (fontFamily.FamilyNames.Select(familyName => familyName.Value).Contains(FontFamilyName))
            {
                DefaultFontFamilyDictionary.Add(ZhCn, fontFamily);
            }
        }

        foreach (var systemFont in Fonts.SystemFontFamilies)
        {
            if (systemFont.Source != FontFamilyName)
            {
                continue;
            }

            // TryAdd keeps an entry from the bundled fonts, so an installed font is used only when
            // no resource matched.
            if (DefaultFontFamilyDictionary.TryAdd(ZhCn, systemFont))
            {
                logger.LogInformation("Using " + systemFont.Source + " for " + ZhCn);
            }
        }
    }
}
