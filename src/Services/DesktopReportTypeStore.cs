using System.Text.Json;
using PribeTro.Windows.Models;

namespace PribeTro.Windows.Services;

public sealed class DesktopReportTypeStore
{
    private readonly string _storagePath;

    public DesktopReportTypeStore(string? storagePathOverride = null)
    {
        _storagePath = string.IsNullOrWhiteSpace(storagePathOverride)
            ? Path.Combine(PortableStoragePaths.DataRoot, "report_types.json")
            : storagePathOverride;
    }

    public IReadOnlyList<DesktopReportTypePreference> Load()
    {
        if (!File.Exists(_storagePath))
        {
            return BuildDefaultCatalog();
        }

        try
        {
            var items = JsonSerializer.Deserialize<List<DesktopReportTypePreference>>(File.ReadAllText(_storagePath, System.Text.Encoding.UTF8), JsonOptions);
            return items is { Count: > 0 } ? items : BuildDefaultCatalog();
        }
        catch
        {
            return BuildDefaultCatalog();
        }
    }

    public IReadOnlyList<DesktopReportTypePreference> SyncWithEngineTemplates(
        IReadOnlyList<DradeVioTemplateDescriptor> engineTemplates)
    {
        var existing = Load().ToDictionary(x => x.TemplateId, StringComparer.OrdinalIgnoreCase);
        var merged = new List<DesktopReportTypePreference>();

        foreach (var template in engineTemplates)
        {
            if (string.IsNullOrWhiteSpace(template.TemplateId))
            {
                continue;
            }

            if (existing.TryGetValue(template.TemplateId, out var current))
            {
                current.Title = string.IsNullOrWhiteSpace(template.Title) ? current.Title : template.Title;
                current.Group = string.IsNullOrWhiteSpace(template.Group) ? current.Group : template.Group;
                current.Description = string.IsNullOrWhiteSpace(template.Description) ? current.Description : template.Description;
                merged.Add(current);
                continue;
            }

            merged.Add(new DesktopReportTypePreference
            {
                TemplateId = template.TemplateId,
                Title = template.Title,
                Group = template.Group,
                Description = template.Description,
                IsEnabled = true,
                IsDefaultForSync = DefaultSyncTemplates.Contains(template.TemplateId)
            });
        }

        if (merged.Count == 0)
        {
            return Load();
        }

        if (!merged.Any(x => x.IsEnabled))
        {
            merged[0].IsEnabled = true;
        }

        if (!merged.Any(x => x.IsEnabled && x.IsDefaultForSync))
        {
            merged.First(x => x.IsEnabled).IsDefaultForSync = true;
        }

        Save(merged);
        return merged;
    }

    public void Save(IEnumerable<DesktopReportTypePreference> preferences)
    {
        var directory = Path.GetDirectoryName(_storagePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var payload = preferences.ToList();
        File.WriteAllText(_storagePath, JsonSerializer.Serialize(payload, JsonOptions), System.Text.Encoding.UTF8);
    }

    public IReadOnlyList<DesktopReportTypePreference> GetEnabledTemplates()
    {
        var all = Load();
        var enabled = all.Where(x => x.IsEnabled).ToList();
        return enabled.Count > 0 ? enabled : all.Take(1).ToList();
    }

    public IReadOnlyList<DesktopReportTypePreference> GetDefaultSyncTemplates()
    {
        var enabled = GetEnabledTemplates();
        var defaults = enabled.Where(x => x.IsDefaultForSync).ToList();
        return defaults.Count > 0 ? defaults : enabled.Take(1).ToList();
    }

    public static IReadOnlyList<DesktopReportTypePreference> BuildDefaultCatalog()
    {
        return new[]
        {
            new DesktopReportTypePreference { TemplateId = "zusammenfassung_de", Title = "Sitzungszusammenfassung", Group = "Sitzungsdokumentation", IsEnabled = true, IsDefaultForSync = true },
            new DesktopReportTypePreference { TemplateId = "erstantrag_ptv3_de", Title = "Erstantrag Psychotherapie (PTV 3)", Group = "Kassenanträge", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "umwandlungsantrag_kzt_lzt_de", Title = "Umwandlungsantrag KZT → LZT", Group = "Kassenanträge", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "fortfuehrungsantrag_lzt_de", Title = "Fortführungsantrag LZT", Group = "Kassenanträge", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "soap_de", Title = "SOAP Verlaufsdokumentation", Group = "Sitzungsdokumentation", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "dap_de", Title = "DAP Verlaufsdokumentation", Group = "Sitzungsdokumentation", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "intake_de", Title = "Erstgespräch / Anamnese", Group = "Diagnostik", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "psychologischer_befundbericht_de", Title = "Psychologischer Befundbericht", Group = "Diagnostik", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "verlaufsbericht_psychotherapie_de", Title = "Verlaufsbericht Psychotherapie", Group = "Berichte", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "abschlussbericht_psychotherapie_de", Title = "Abschlussbericht Psychotherapie", Group = "Berichte", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "arztbrief_de", Title = "Arztbrief / Epikrise", Group = "Kommunikation", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "krisenplan_de", Title = "Sicherheits- & Handlungsplan (Entwurf)", Group = "Dokumentation", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "adhs_bericht_de", Title = "ADHS-Diagnostikbericht", Group = "Spezialdiagnostik", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "autismus_bericht_de", Title = "Autismus-Diagnostikbericht", Group = "Spezialdiagnostik", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "emdr_de", Title = "EMDR-Verlaufsprotokoll", Group = "Therapieverfahren", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "stellungnahme_krankenkasse_de", Title = "Stellungnahme Krankenkasse", Group = "Kassenanträge", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "widerspruch_krankenkasse_de", Title = "Widerspruch Krankenkasse", Group = "Kassenanträge", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "konsiliarische_zusammenfassung_de", Title = "Konsiliarische Zusammenfassung", Group = "Kommunikation", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "expert_overview_de", Title = "Fachliche Fallübersicht", Group = "Berichte", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "patienten_zusammenfassung_de", Title = "Patienten-Zusammenfassung", Group = "Patientenkommunikation", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "vt_verhaltensanalyse_sorkc_de", Title = "VT Verhaltensanalyse (SORKC)", Group = "Richtlinienverfahren (VT/TP/AP/ST)", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "tp_psychodynamik_opd_de", Title = "TP/AP Psychodynamik (OPD-orientiert)", Group = "Richtlinienverfahren (VT/TP/AP/ST)", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "st_systemische_hypothese_de", Title = "Systemische Therapie (Kontext & Hypothesen)", Group = "Richtlinienverfahren (VT/TP/AP/ST)", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "kjp_bezugspersonenstunde_de", Title = "KJP Bezugspersonen- / Elterngespräch (1:4)", Group = "Kinder- & Jugendlichenpsychotherapie (KJP)", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "kjp_mas_befund_de", Title = "KJP Befundbericht nach MAS (Achsen I–VI)", Group = "Kinder- & Jugendlichenpsychotherapie (KJP)", IsEnabled = true },
            new DesktopReportTypePreference { TemplateId = "kjp_schule_jugendamt_35a_de", Title = "KJP Stellungnahme Schule / Jugendamt (§ 35a)", Group = "Kinder- & Jugendlichenpsychotherapie (KJP)", IsEnabled = true }
        };
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private static readonly HashSet<string> DefaultSyncTemplates = new(StringComparer.OrdinalIgnoreCase)
    {
        "zusammenfassung_de"
    };
}
