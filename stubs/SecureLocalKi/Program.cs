/*
 * Stand-in for the Secure Local KI (DradeVio) clinical service that the app finds through
 * DradeVioPrerequisiteService and talks to through DradeVioClinicalHttpsClient. It serves HTTPS on
 * 127.0.0.1 (--port, default 8443) with a self-signed certificate made at start, writes the service
 * token and the endpoint manifest (URL, certificate SHA-256 pin, credentials path) into the
 * discovery folder (--dir, else DRADEVIO_CLINICAL_SERVICE_DIR, else LocalApplicationData/PribeTro/
 * SecureLocalKI) and removes the manifest when it stops. It answers service/info and templates as
 * plain GETs, and with the bearer token only the preflight, generate and approve-and-export POSTs in
 * the pribetro-secure-transport-v1 envelope (the app's own EncryptTransportV1/DecryptTransportV1,
 * linked in). There is no language model: every sentence of the request's fragments goes to the
 * first section of the template whose keywords it contains, with a [cf-…] citation marker, and
 * sections without material read "Nicht erwähnt.". Approved reports are exported as BDT text,
 * provenance JSON and, with a passphrase, a pribetro-secure-report-v3 file.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var port = int.TryParse(Arg("--port"), out var p) ? p : 8443;
var dir = Arg("--dir") ?? Environment.GetEnvironmentVariable("DRADEVIO_CLINICAL_SERVICE_DIR");
if (string.IsNullOrWhiteSpace(dir))
    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeTro", "SecureLocalKI");
dir = Path.GetFullPath(dir);

// Self-signed certificate for 127.0.0.1; the PFX round trip gives a key that TLS can use on every platform.
using var rsa = RSA.Create(2048);
var certRequest = new CertificateRequest("CN=Secure Local KI", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddIpAddress(IPAddress.Loopback);
san.AddDnsName("localhost");
certRequest.CertificateExtensions.Add(san.Build());
using var selfSigned = certRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var cert = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pfx), null);
var pin = Convert.ToHexStringLower(SHA256.HashData(cert.RawData));
var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

Directory.CreateDirectory(dir);
var credentialsPath = Path.Combine(dir, "clinical_service_credentials.json");
var endpointPath = Path.Combine(dir, "clinical_service_endpoint.json");
File.WriteAllText(credentialsPath, JsonSerializer.Serialize(new { service_token = token }));

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
var app = builder.Build();

// The manifest appears only once the port listens (written whole, then moved in place) and goes when the service stops.
app.Lifetime.ApplicationStarted.Register(() =>
{
    File.WriteAllText(endpointPath + ".tmp", JsonSerializer.Serialize(new
    {
        base_url = $"https://127.0.0.1:{port}/v1/clinical",
        cert_pin_sha256 = pin,
        credentials_file = credentialsPath,
    }));
    File.Move(endpointPath + ".tmp", endpointPath, overwrite: true);
    Console.WriteLine($"Secure Local KI (Stand-in) läuft auf https://127.0.0.1:{port}/v1/clinical · Ermittlungsordner {dir}");
});
app.Lifetime.ApplicationStopping.Register(() => File.Delete(endpointPath));

app.Use(async (ctx, next) =>
{
    // service/info and templates are plain GETs; every POST carries the bearer token.
    if (!HttpMethods.IsGet(ctx.Request.Method) && ctx.Request.Headers.Authorization.ToString() != "Bearer " + token)
    {
        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await ctx.Response.WriteAsJsonAsync(new { detail = "Service-Token fehlt oder ist ungültig." });
        return;
    }

    await next();
});

var reports = new ConcurrentDictionary<string, Draft>();
var api = app.MapGroup("/v1/clinical");

api.MapGet("/service/info", () => Results.Json(new
{
    protocol_version = DradeVioClinicalHttpsClient.TransportFormatV1,
    template_count = Catalog.Templates.Length,
    hybrid_llm_available = false,
    hybrid_llm_model = "",
    offline_only = true,
    zero_knowledge_in_code = false,
}));

api.MapGet("/templates", (string? lang) => Results.Json(new
{
    lang = lang == "en" ? "en" : "de",
    templates = Catalog.Templates.Select(t => new
    {
        template_id = t.Id,
        title = t.Title,
        group = t.Group,
        description = "Abschnitte: " + string.Join(" · ", t.Sections.Select(s => s.Heading)),
    }),
}));

api.MapPost("/pribetro/secure-preflight", (HttpRequest http) => Sealed<DradeVioGenerateRequest>(http, (request, _) =>
{
    if (Catalog.Analyze(request) is not { } analysis)
        return UnknownTemplate(request.TemplateId);
    return Reply(new
    {
        preflight = new
        {
            readiness_score_pct = analysis.ReadinessPct,
            covered_sections = analysis.Covered.Select(s => s.Heading),
            missing_sections = analysis.Missing.Select(s => s.Heading),
            clinician_questions = analysis.Missing.Select(s => s.Question),
        },
        conglomeration = new { fragments_received = request.Fragments.Count, canonical_fact_count = analysis.Facts.Count },
    });
}));

api.MapPost("/pribetro/secure-generate", (HttpRequest http) => Sealed<DradeVioGenerateRequest>(http, (request, _) =>
{
    var watch = Stopwatch.StartNew();
    if (Catalog.Analyze(request) is not { } analysis)
        return UnknownTemplate(request.TemplateId);
    var chiffre = "CH-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(request.CaseId)))[..6];
    var markdown = analysis.ToMarkdown(chiffre, request.TherapistName, request.IncludeInlineCitations);
    // A claim is unsupported when its text is not found in the fragment it cites.
    var unsupported = analysis.Facts.Count(f => !request.Fragments[f.Fragment].Content.Contains(f.Text, StringComparison.Ordinal));
    var errors = analysis.Facts.Count == 0 ? new[] { "Keine verwertbaren Sitzungsaussagen in den Fragmenten." } : Array.Empty<string>();
    var draft = new Draft($"rep-{Guid.NewGuid():N}"[..16], request.CaseId, chiffre, analysis.Template, markdown,
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(markdown))), analysis.Facts,
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    reports[draft.ReportId] = draft;
    return Reply(new
    {
        draft = new
        {
            report_id = draft.ReportId,
            case_id = request.CaseId,
            document_type = analysis.Template.Id,
            title = analysis.Template.Title,
            markdown_content = markdown,
            claims = analysis.Facts.Select(f => new { claim_id = f.Id, text = f.Text, fragment_index = f.Fragment, session_number = request.Fragments[f.Fragment].SessionNumber }),
            missing_items = analysis.Missing.Select(s => s.Heading),
        },
        chiffre,
        synthesis_mode = "PURE_SYMBOLIC",
        elapsed_ms = watch.Elapsed.TotalMilliseconds,
        qa_gate = new
        {
            is_valid = errors.Length == 0 && unsupported == 0,
            errors,
            warnings = analysis.Missing.Select(s => $"Abschnitt ohne Material: {s.Heading}"),
            layer1_evidence = new { unsupported_claims = unsupported },
            layer4_mica_digest = draft.Digest,
        },
        preflight = new { readiness_score_pct = analysis.ReadinessPct },
    });
}));

api.MapPost("/pribetro/secure-approve-and-export", (HttpRequest http) => Sealed<DradeVioApproveExportRequest>(http, (request, ttlHours) =>
{
    if (!reports.TryGetValue(request.ReportId, out var draft))
        return Results.Json(new { detail = $"Bericht '{request.ReportId}' ist Secure Local KI nicht bekannt." }, statusCode: StatusCodes.Status404NotFound);
    var at = DateTimeOffset.UtcNow;
    reports[draft.ReportId] = draft = draft with { ApprovedBy = request.ApproverId, ApprovedAt = at };
    var exports = new Dictionary<string, object>();
    if (request.Exports.Contains("bdt"))
        exports["bdt_text"] = draft.ToBdt();
    if (request.Exports.Contains("provenance_json"))
        exports["provenance_json"] = new
        {
            report_id = draft.ReportId,
            case_id = draft.CaseId,
            chiffre = draft.Chiffre,
            template_id = draft.Template.Id,
            approved_by = request.ApproverId,
            approved_at = at.ToString("o"),
            mica_digest = draft.Digest,
            claims = draft.Facts.Select(f => new { claim_id = f.Id, text = f.Text, fragment_index = f.Fragment }),
        };
    if (request.Exports.Contains("psxsecure_v3") && !string.IsNullOrWhiteSpace(request.PsxSecurePassphrase))
        exports["psxsecure_v3"] = draft.ToSecureReportV3(request.PsxSecurePassphrase, ttlHours);
    return Reply(new
    {
        report_id = draft.ReportId,
        chiffre = draft.Chiffre,
        is_approved = true,
        approved_by = request.ApproverId,
        approved_at = at.ToString("o"),
        exports,
    });
}));

app.Run();

// Opens the request envelope under the service token; a broken, altered or expired one is refused.
async Task<IResult> Sealed<T>(HttpRequest http, Func<T, int, IResult> handle) where T : class
{
    T? request;
    int ttlHours;
    try
    {
        using var outer = await JsonDocument.ParseAsync(http.Body);
        ttlHours = outer.RootElement.TryGetProperty("ttl_hours", out var ttl) && ttl.TryGetInt32(out var h) ? h : 0;
        using var plain = DradeVioClinicalHttpsClient.DecryptTransportV1(outer.RootElement.GetProperty("envelope"), token);
        request = plain.Deserialize<T>();
    }
    catch (Exception)
    {
        request = null;
        ttlHours = 0;
    }

    return request is null
        ? Results.Json(new { detail = "Transportumschlag ungültig oder abgelaufen." }, statusCode: StatusCodes.Status400BadRequest)
        : handle(request, ttlHours);
}

IResult Reply(object payload) => Results.Json(DradeVioClinicalHttpsClient.EncryptTransportV1(payload, token));

IResult UnknownTemplate(string id) =>
    Results.Json(new { detail = $"Vorlage '{id}' ist in Secure Local KI nicht vorhanden." }, statusCode: StatusCodes.Status404NotFound);

record Section(string Heading, string[] Keys, string Question);

record Template(string Id, string Title, string Group, Section[] Sections);

/// <summary>One sentence of a fragment, with its citation id and the index of the fragment it came from.</summary>
record Fact(string Id, string Text, int Fragment);

/// <summary>The request's facts sorted into the template's sections; facts that fit none are kept in Rest.</summary>
record Analysis(Template Template, List<(Section Section, List<Fact> Facts)> Sections, List<Fact> Rest, List<Fact> Facts)
{
    public List<Section> Covered => Sections.Where(s => s.Facts.Count > 0).Select(s => s.Section).ToList();
    public List<Section> Missing => Sections.Where(s => s.Facts.Count == 0).Select(s => s.Section).ToList();
    public double ReadinessPct => Math.Round(100.0 * Covered.Count / Sections.Count, 1);

    public string ToMarkdown(string chiffre, string therapist, bool citations)
    {
        var sb = new StringBuilder($"# {Template.Title}\n\n**Chiffre:** {chiffre}\n");
        if (!string.IsNullOrWhiteSpace(therapist))
            sb.Append($"**Behandler:** {therapist.Trim()}\n");
        sb.Append($"*Entwurf mit {Facts.Count} belegten Aussagen - fachliche Prüfung erforderlich.*\n");
        var blocks = Sections.Append((new Section("Weitere Sitzungsinhalte", [], ""), Rest)).ToList();
        foreach (var (section, facts) in blocks)
        {
            // The catch-all block only appears when some statement fit no section.
            if (section.Keys.Length == 0 && facts.Count == 0)
                continue;
            sb.Append($"\n## {section.Heading}\n\n");
            if (facts.Count == 0)
                sb.Append("Nicht erwähnt.\n");
            foreach (var f in facts)
                sb.Append(citations ? $"- {f.Text} [{f.Id}]\n" : $"- {f.Text}\n");
        }

        return sb.ToString();
    }
}

record Draft(string ReportId, string CaseId, string Chiffre, Template Template, string Markdown, string Digest, List<Fact> Facts, long CreatedAtUtcMs)
{
    public string ApprovedBy { get; init; } = "";
    public DateTimeOffset ApprovedAt { get; init; }

    /// <summary>One BDT treatment record: each line is length (3 digits), field id (4), value, CRLF; 8100 holds the record's byte length. Lengths count UTF-8 bytes, the encoding in which the window writes the file.</summary>
    public string ToBdt()
    {
        var fields = new List<(string Id, string Value)> { ("3000", Chiffre), ("6200", ApprovedAt.ToLocalTime().ToString("ddMMyyyy")), ("6220", Template.Title) };
        foreach (var line in Markdown.Split('\n'))
        {
            var text = Regex.Replace(line, @"\s*\[cf-[0-9a-f]+\]", "").Replace("**", "").TrimStart('#', '-', '*', ' ').TrimEnd('*').Trim();
            if (text.Length > 0 && text != Template.Title)
                fields.Add(("6228", text));
        }

        fields.Add(("6227", "Fachlich freigegeben durch " + ApprovedBy));
        static string Line(string id, string value) => $"{Encoding.UTF8.GetByteCount(value) + 9:D3}{id}{value}\r\n";
        var head = Line("8000", "6200");
        var body = string.Concat(fields.Select(f => Line(f.Id, f.Value)));
        var length = Encoding.UTF8.GetByteCount(head + body) + 14;
        return head + Line("8100", length.ToString("D5")) + body;
    }

    /// <summary>pribetro-secure-report-v3: AES-GCM under a PBKDF2-SHA256 key of the passphrase; format, expiry, iterations and key epoch are bound as associated data.</summary>
    public object ToSecureReportV3(string passphrase, int ttlHours)
    {
        const int iterations = 200_000;
        const int keyEpoch = 1;
        var expires = ttlHours > 0 ? ApprovedAt.AddHours(ttlHours).ToUnixTimeMilliseconds() : 0;
        var salt = RandomNumberGenerator.GetBytes(16);
        var iv = RandomNumberGenerator.GetBytes(12);
        var key = Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, iterations, HashAlgorithmName.SHA256, 32);
        var plain = JsonSerializer.SerializeToUtf8Bytes(new
        {
            title = Template.Title,
            reportType = Template.Id,
            clientName = Chiffre,
            body = Markdown,
            createdAtUtcMs = CreatedAtUtcMs,
            exportedAtUtcMs = ApprovedAt.ToUnixTimeMilliseconds(),
        });
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(iv, plain, cipher, tag, Encoding.UTF8.GetBytes($"{DradeVioClinicalHttpsClient.ReportFormatV3}|{expires}|{iterations}|{keyEpoch}"));
        return new
        {
            format = DradeVioClinicalHttpsClient.ReportFormatV3,
            keyEpoch,
            iterations,
            expiresAtUtcMs = expires,
            saltB64 = Convert.ToBase64String(salt),
            ivB64 = Convert.ToBase64String(iv),
            ciphertextB64 = Convert.ToBase64String(cipher),
            authTagB64 = Convert.ToBase64String(tag),
        };
    }
}

static class Catalog
{
    private static readonly Dictionary<char, Section> SectionsByCode = new()
    {
        ['A'] = new("Anlass und aktuelle Beschwerden", ["anlass", "beschwerde", "symptom", "leide", "klagt", "belast", "problem"], "Welcher Anlass und welche aktuellen Beschwerden führten zur Behandlung?"),
        ['H'] = new("Anamnese und Lebenssituation", ["kindheit", "familie", "eltern", "partner", "beruf", "arbeit", "schule", "biograf", "aufgewachsen", "wohn"], "Welche biografischen und sozialen Angaben liegen vor?"),
        ['B'] = new("Psychischer Befund", ["befund", "stimmung", "affekt", "antrieb", "wirkt", "orientiert", "konzentration"], "Wie stellt sich der psychische Befund dar (Stimmung, Antrieb, Affekt)?"),
        ['T'] = new("Testdiagnostik", ["phq", "gad-", "gad7", "bdi", "fragebogen", "punkte", "testung"], "Welche Testergebnisse (z. B. PHQ-9, GAD-7, BDI-II) liegen vor?"),
        ['D'] = new("Diagnose", ["diagnos", "icd", "verdacht auf", "f32", "f33", "f41", "f43", "f90"], "Welche Diagnose (ICD-10) ist gesichert oder wird vermutet?"),
        ['I'] = new("Interventionen", ["übung", "intervention", "exposition", "umstrukturier", "achtsam", "hausaufgabe", "erarbeitet", "besprochen", "geübt", "protokoll"], "Welche Interventionen wurden in den Sitzungen eingesetzt?"),
        ['V'] = new("Verlauf", ["verlauf", "besser", "gebessert", "verschlechter", "fortschritt", "stabil", "rückgang", "seit"], "Wie hat sich die Symptomatik im Verlauf entwickelt?"),
        ['R'] = new("Risikoeinschätzung", ["suizid", "selbstverletz", "krise", "gefährd", "risiko", "lebensmüde"], "Gibt es Hinweise auf Suizidalität oder Selbstgefährdung?"),
        ['P'] = new("Ziele und weiteres Vorgehen", ["ziel", "nächste", "plan", "vereinbar", "weiter", "prognose", "termin"], "Welche Ziele und nächsten Schritte wurden vereinbart?"),
    };

    /// <summary>Every template id that DesktopReportGenerationService.ResolveDradeVioTemplateId can return, with its sections as codes.</summary>
    public static readonly Template[] Templates = new (string Id, string Title, string Group, string Codes)[]
    {
        ("zusammenfassung_de", "Sitzungszusammenfassung", "Sitzungsdokumentation", "AIVP"),
        ("soap_de", "SOAP Verlaufsdokumentation", "Sitzungsdokumentation", "ABIP"),
        ("dap_de", "DAP Verlaufsdokumentation", "Sitzungsdokumentation", "ABP"),
        ("intake_de", "Erstgespräch / Anamnese", "Diagnostik", "AHBRP"),
        ("psychologischer_befundbericht_de", "Psychologischer Befundbericht", "Diagnostik", "ABTDR"),
        ("erstantrag_ptv3_de", "Erstantrag Psychotherapie (PTV 3)", "Kassenanträge", "AHBDTIP"),
        ("umwandlungsantrag_kzt_lzt_de", "Umwandlungsantrag KZT → LZT", "Kassenanträge", "VBDIP"),
        ("fortfuehrungsantrag_lzt_de", "Fortführungsantrag LZT", "Kassenanträge", "VBDIP"),
        ("stellungnahme_krankenkasse_de", "Stellungnahme Krankenkasse", "Kassenanträge", "DVIP"),
        ("widerspruch_krankenkasse_de", "Widerspruch Krankenkasse", "Kassenanträge", "DBVP"),
        ("verlaufsbericht_psychotherapie_de", "Verlaufsbericht Psychotherapie", "Berichte", "AVITP"),
        ("abschlussbericht_psychotherapie_de", "Abschlussbericht Psychotherapie", "Berichte", "ADIVP"),
        ("expert_overview_de", "Fachliche Fallübersicht", "Berichte", "AHBDTIVRP"),
        ("arztbrief_de", "Arztbrief / Epikrise", "Kommunikation", "ADBIP"),
        ("konsiliarische_zusammenfassung_de", "Konsiliarische Zusammenfassung", "Kommunikation", "ADBP"),
        ("krisenplan_de", "Sicherheits- & Handlungsplan (Entwurf)", "Dokumentation", "RIP"),
        ("adhs_bericht_de", "ADHS-Diagnostikbericht", "Spezialdiagnostik", "AHBTD"),
        ("autismus_bericht_de", "Autismus-Diagnostikbericht", "Spezialdiagnostik", "AHBTD"),
        ("emdr_de", "EMDR-Verlaufsprotokoll", "Therapieverfahren", "AIVR"),
        ("patienten_zusammenfassung_de", "Patienten-Zusammenfassung", "Patientenkommunikation", "AIP"),
        ("vt_verhaltensanalyse_sorkc_de", "VT Verhaltensanalyse (SORKC)", "Richtlinienverfahren (VT/TP/AP/ST)", "AHIP"),
        ("tp_psychodynamik_opd_de", "TP/AP Psychodynamik (OPD-orientiert)", "Richtlinienverfahren (VT/TP/AP/ST)", "AHBIP"),
        ("st_systemische_hypothese_de", "Systemische Therapie (Kontext & Hypothesen)", "Richtlinienverfahren (VT/TP/AP/ST)", "AHIP"),
        ("kjp_bezugspersonenstunde_de", "KJP Bezugspersonen- / Elterngespräch (1:4)", "Kinder- & Jugendlichenpsychotherapie (KJP)", "AHIP"),
        ("kjp_mas_befund_de", "KJP Befundbericht nach MAS (Achsen I–VI)", "Kinder- & Jugendlichenpsychotherapie (KJP)", "AHBTD"),
        ("kjp_schule_jugendamt_35a_de", "KJP Stellungnahme Schule / Jugendamt (§ 35a)", "Kinder- & Jugendlichenpsychotherapie (KJP)", "AHDP"),
    }.Select(t => new Template(t.Id, t.Title, t.Group, t.Codes.Select(c => SectionsByCode[c]).ToArray())).ToArray();

    /// <summary>Null for an unknown template. Sentences are split at . ! ? and line breaks, separator lines skipped, repeats counted once.</summary>
    public static Analysis? Analyze(DradeVioGenerateRequest request)
    {
        var template = Templates.FirstOrDefault(t => t.Id == request.TemplateId);
        if (template is null)
            return null;
        var sections = template.Sections.Select(s => (Section: s, Facts: new List<Fact>())).ToList();
        var rest = new List<Fact>();
        var facts = new List<Fact>();
        var seen = new HashSet<string>();
        for (var i = 0; i < request.Fragments.Count; i++)
        {
            foreach (var raw in Regex.Split(request.Fragments[i].Content ?? "", @"(?<=[.!?])\s+|\n+"))
            {
                var line = raw.Trim();
                if (line.StartsWith("---") || line.StartsWith("==="))
                    continue;
                var text = line.TrimStart('#', '-', '*', ' ');
                if (text.Length < 3 || !seen.Add(Regex.Replace(text.ToLowerInvariant(), @"\s+", " ")))
                    continue;
                var fact = new Fact("cf-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{i}:{text}")))[..8], text, i);
                facts.Add(fact);
                var lower = text.ToLowerInvariant();
                var home = sections.FirstOrDefault(s => s.Section.Keys.Any(lower.Contains));
                (home.Facts ?? rest).Add(fact);
            }
        }

        return new Analysis(template, sections, rest, facts);
    }
}
