/*
 * Scores a report draft by lowercasing it, dropping lines that hold only the placeholder, and
 * searching the text for each criterion's keywords. A criterion is covered when at least two
 * distinct keywords occur. The covered share gives a rounded percentage, a readiness flag and a
 * German headline. The seven core criteria always apply, and the collateral criterion is appended
 * only for the KJP age group.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeTro.Windows.Services;

public sealed record GutachterCriterionResult(
    string Id,
    string Title,
    bool IsCovered,
    string GuidanceIfMissing);

public sealed record GutachterReadinessReport(
    int ScorePercent,
    int CoveredCount,
    int TotalCount,
    bool IsGutachterReady,
    string SummaryHeadline,
    IReadOnlyList<GutachterCriterionResult> Criteria);

public static class GutachterReadinessAnalyzer
{
    /// <summary>
    /// Keywords are lowercase stems matched as plain substrings, so "belast" also hits its longer
    /// inflected forms. A word such as "antrieb" sits in two lists and credits both criteria.
    /// </summary>
    private static readonly (string Id, string Title, string[] Keywords, string Guidance)[] CorePtv3Criteria =
    {
        (
            "symptomatik",
            "1. Aktuelle Symptomatik, Schweregrad & Verlauf",
            new[] { "symptom", "beschwerd", "schlaf", "angst", "stimmung", "antrieb", "grübel", "belast", "seit ", "wochen", "monaten", "schweregrad", "alltagsbeeinträcht" },
            "Leitsymptome, Beginn, Häufigkeit, Dauer und konkrete Alltagsbeeinträchtigung (Beruf/Schule/Soziales) ergänzen."
        ),
        (
            "amdp_befund",
            "2. Psychischer Befund (AMDP-Orientierung) & Suizidalität",
            new[] { "affekt", "bewusst", "orientier", "formal", "inhaltlich", "antrieb", "suizid", "absprachefähig", "kontakt", "psychomotor", "befund", "stimmung" },
            "Psychopathologischen Befund (Kontakt, Stimmung/Affekt, Antrieb, formales/inhaltliches Denken) sowie explizite Aussage zur Suizidalität/Absprachefähigkeit ergänzen."
        ),
        (
            "somatik_konsiliar",
            "3. Somatischer Befund / Konsiliarbericht & Medikation",
            new[] { "somat", "konsiliar", "medikament", "körper", "hausarzt", "kinderarzt", "organisch", "vorbefund", "ärztlich" },
            "Hinweis auf Konsiliarbericht (Ausschluss organischer Ursachen) sowie aktuelle Medikation oder relevante somatische Befunde ergänzen."
        ),
        (
            "biografie_anamnese",
            "4. Lebensgeschichte, Krankheitsanamnese & Vorbehandlungen",
            new[] { "biograf", "kindheit", "jugend", "entwicklung", "herkunft", "familie", "vorbehandlung", "stationär", "ambulant", "auslös", "anamnese", "schule", "beruf" },
            "Behandlungsrelevante biografische Faktoren, Auslösesituation und frühere ambulante/stationäre Vorbehandlungen knapp ergänzen."
        ),
        (
            "erklaerungsmodell",
            "5. Verfahrensspezifisches Erklärungsmodell (VT / TP / AP / ST)",
            new[] { "sorkc", "bedingungsmodell", "aufrechterhalt", "verhaltensanalyse", "konflikt", "psychodynam", "opd", "übertragung", "struktur", "systemisch", "zirkulär", "hypothese", "auslösend", "funktion", "kreislauf" },
            "Verfahrensspezifische Herleitung (VT: SORKC/Bedingungsmodell; TP/AP: Konflikt/Struktur/OPD; ST: Interaktionsmuster/Hypothesen) schärfen."
        ),
        (
            "einordnung_icd",
            "6. Diagnostische Einordnung (dokumentierte ICD-10-Angaben)",
            new[] { "f3", "f4", "f5", "f6", "f8", "f9", "icd", "diagnos", "differenzial", "komorbid", "syndrom", "störung" },
            "Die von der Behandlerin gestellte fachliche Einordnung (ICD-10-GM + Sicherheitsschlüssel G/V) und ggf. Differenzialdiagnosen eintragen."
        ),
        (
            "behandlungsplan_prognose",
            "7. Therapieziele, Behandlungsplan, Prognose & Kontingent",
            new[] { "ziel", "behandlungsplan", "intervention", "umstrukturier", "exposition", "stabilisier", "prognose", "motivation", "arbeitsbeziehung", "kzt", "lzt", "stunden", "frequenz", "rückfall" },
            "Konkrete, überprüfbare Therapieziele, geplante Methoden, Therapiemotivation/Prognose und Begründung des beantragten Kontingents ergänzen."
        )
    };

    /// <summary>
    /// Kept outside the core array because Evaluate appends it, as the eighth criterion, only for
    /// KJP.
    /// </summary>
    private static readonly (string Id, string Title, string[] Keywords, string Guidance) KjpCollateralCriterion = (
        "kjp_bezugspersonen",
        "8. KJP Bezugspersonenarbeit (1:4) & Entwicklungs-/Schulkontext",
        new[] { "eltern", "mutter", "vater", "bezugsperson", "sorgeberecht", "schule", "kita", "entwicklung", "altersgemäß", "familie" },
        "Bei KJP-Anträgen: Rolle der Bezugspersonen (1:4-Regelung), familiäre Ressourcen sowie Kita-/Schulkontext dokumentieren."
    );

    /// <summary>
    /// A null report counts as empty and scores 0 percent. Any ageGroup other than KJP, compared
    /// case-insensitively, gets only the seven core criteria.
    /// </summary>
    public static GutachterReadinessReport Evaluate(string? reportMarkdown, string ageGroup = "ADULT")
    {
        // Ignore "Nicht erwähnt" placeholders (they have no credit for any criterion)
        var linesRaw = (reportMarkdown ?? string.Empty).ToLowerInvariant().Split('\n');
        var lines = new List<string>();
        foreach (var line in linesRaw)
        {
            // Trimming also strips the carriage return left by splitting on '\n', so CRLF text
            // still matches. The placeholder is dropped only when it fills the whole line.
            if (line.Trim().Equals("nicht erwähnt", StringComparison.Ordinal) || line.Trim().Equals("nicht erwähnt.", StringComparison.Ordinal)) continue;
            lines.Add(line);
        }
        var substantive = string.Join("\n", lines);

        var criteriaList = CorePtv3Criteria.ToList();
        if (string.Equals(ageGroup, "KJP", StringComparison.OrdinalIgnoreCase))
        {
            criteriaList.Add(KjpCollateralCriterion);
        }

        var results = new List<GutachterCriterionResult>(criteriaList.Count);
        foreach (var (id, title, keywords, guidance) in criteriaList)
        {
            // Ordinal matching suffices because both text and keywords are lowercase. Each keyword
            // counts at most once, however often it repeats.
            var matchCount = keywords.Count(k => substantive.Contains(k, StringComparison.Ordinal));

            // One stray word is not enough; for example "angst" plus "schlaf" covers the symptom
            // criterion.
            bool isCovered = matchCount >= 2;
            results.Add(new GutachterCriterionResult(id, title, isCovered, guidance));
        }

        var coveredCount = results.Count(r => r.IsCovered);
        var totalCount = results.Count;
        // Math.Round rounds halves to even: 6/7 gives 85.71, which rounds to 86, and 7/8 gives
        // 87.5, which rounds to 88.
        var scorePercent = totalCount == 0 ? 100 : (int)Math.Round(coveredCount * 100.0 / totalCount);
        // Adult reports therefore need 6 of 7 criteria, since 5/7 gives 71. KJP reports need 7 of
        // 8, since 6/8 gives 75.
        var isReady = scorePercent >= 85;
        var headline = isReady
            ? $"Gutachter-Check: {scorePercent} % ({coveredCount}/{totalCount} Pflichtbereiche fundiert belegt) – sehr starker Entwurf"
            : $"Gutachter-Check: {scorePercent} % ({coveredCount}/{totalCount} Pflichtbereiche belegt) – vor Versand offene Punkte kurz ergänzen";

        return new GutachterReadinessReport(scorePercent, coveredCount, totalCount, isReady, headline, results);
    }
}
