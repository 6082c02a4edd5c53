/*
 * Judges whether installed programs from three vendor groups look genuinely licensed. It writes a
 * LicenseJudgement and a reason string onto each matching InstalledProgramInfo, and adds
 * machine-wide findings to a caller-supplied notes list. VerifyAll drives everything: it parses
 * the hosts file once, matches it against three fixed domain lists, runs ospp.vbs at most once,
 * then routes each program by name and publisher to VerifyAdobe, VerifyOffice or VerifyHancom.
 * Each verifier adds up an integer suspicion score from hosts, registry, service and file probes
 * and maps it through fixed thresholds to a judgement. Failures of the hosts read and the ospp.vbs
 * launch go into the shared _errors list, which GetErrors exposes.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using PCInspection.Agent.Models;

namespace PCInspection.Agent.Services;

public class LicenseVerificationService
{
    /// <summary>
    /// Cleared at the start of each VerifyAll, so GetErrors reports only the latest run. Only the
    /// hosts read and the ospp.vbs launch add to it; every other probe swallows its exceptions and
    /// simply yields no finding.
    /// </summary>
    private readonly List<CollectionError> _errors = new();

    // ───── Domains blocked in hosts file to prevent activation ─────
    private static readonly string[] AdobeBlockedDomains = new[]
    {
        "lm.licenses.adobe.com", "activate.adobe.com", "practivate.adobe.com",
        "ereg.adobe.com", "wip3.adobe.com", "cc-api-data.adobe.io",
        "ic.adobe.io", "genuine.adobe.com", "prod.adobegenuine.com",
        "gocart-web.adobegenuine.com", "adobe-dns.adobe.com",
        "adobe-dns-2.adobe.com", "adobe-dns-3.adobe.com"
    };

    /// <summary>
    /// Like the list above, these names are matched by exact, case-insensitive host name against
    /// loopback entries from the hosts file, so a subdomain not listed here is not caught.
    /// </summary>
    private static readonly string[] MsOfficeBlockedDomains = new[]
    {
        "activation.sls.microsoft.com", "ols.officeapps.live.com",
        "licensing.mp.microsoft.com", "login.live.com",
        "officecdn.microsoft.com"
    };

    private static readonly string[] HancomBlockedDomains = new[]
    {
        "license.hancom.com", "update.hancom.com", "www.hancom.com"
    };

    /// <summary>
    /// Returns a new list, so callers can add to or clear it without touching _errors.
    /// </summary>
    public List<CollectionError> GetErrors() => new(_errors);

    // ───── Main entry point ─────
    public void VerifyAll(List<InstalledProgramInfo> programs, List<string> summaryNotes)
    {
        // Clearing comes before the empty check, so a call with no programs still drops errors
        // from an earlier run and adds nothing to summaryNotes.
        _errors.Clear();

        if (programs == null || programs.Count == 0) return;

        // 1) Read hosts file once
        var blockedHosts = ReadBlockedHosts();

        // 2) Build domain matches
        var adobeBlocked = FindBlockedDomains(blockedHosts, AdobeBlockedDomains);
        var msOfficeBlocked = FindBlockedDomains(blockedHosts, MsOfficeBlockedDomains);
        var hancomBlocked = FindBlockedDomains(blockedHosts, HancomBlockedDomains);

        // 3) Summary notes for hosts findings
        if (adobeBlocked.Count > 0)
            summaryNotes.Add($"[경고] hosts 파일에서 Adobe 인증 서버 차단 {adobeBlocked.Count}건 발견: {string.Join(", ", adobeBlocked)}");
        if (msOfficeBlocked.Count > 0)
            summaryNotes.Add($"[경고] hosts 파일에서 Microsoft Office 인증 서버 차단 {msOfficeBlocked.Count}건 발견: {string.Join(", ", msOfficeBlocked)}");
        if (hancomBlocked.Count > 0)
            summaryNotes.Add($"[경고] hosts 파일에서 한컴 인증 서버 차단 {hancomBlocked.Count}건 발견: {string.Join(", ", hancomBlocked)}");

        // Each list with hits gets its own warning with count and names; the single "none found"
        // note is added only when all three are empty.
        if (adobeBlocked.Count == 0 && msOfficeBlocked.Count == 0 && hancomBlocked.Count == 0)
            summaryNotes.Add("hosts 파일에서 인증 서버 차단 항목 발견되지 않음");

        // 4) Query Office licenses via ospp.vbs (once)
        OfficeLicenseResult officeResult = null;
        // ospp.vbs is launched only if some program passes the Office test, and its one result is
        // shared by every Office entry in the loop below. A null result (script not found, empty
        // output or launch failure) makes VerifyOffice fall back to the registry.
        if (programs.Any(p => IsOfficeProduct(p)))
        {
            officeResult = QueryOfficeLicense();
            if (officeResult != null)
            {
                // ParseOsppOutput always sets a non-empty Summary, so this note appears whenever
                // the script produced output.
                if (!string.IsNullOrEmpty(officeResult.Summary))
                    summaryNotes.Add($"Office 라이선스 조회 결과: {officeResult.Summary}");
            }
        }

        // 5) Verify each program
        foreach (var prog in programs)
        {
            // Upper-casing once with the invariant culture lets every detection helper use plain
            // Contains; null fields become empty strings and match no product word.
            var nameUpper = (prog.DisplayName ?? "").ToUpperInvariant();
            var pubUpper = (prog.Publisher ?? "").ToUpperInvariant();

            // Order decides the route: a program passing several tests goes to the first one that
            // matches, e.g. a name containing ACROBAT comes here even if its publisher would also
            // pass the Office test. Programs matching none keep whatever judgement they already
            // had.
            if (IsAdobeProduct(nameUpper, pubUpper))
            {
                // Free products are decided on the name alone and marked Genuine without running
                // any probe.
                if (IsFreeAdobeProduct(nameUpper))
                {
                    prog.LicenseJudgement = LicenseJudgement.Genuine;
                    prog.JudgementReason = "무료 배포 제품";
                }
                else
                {
                    VerifyAdobe(prog, adobeBlocked);
                }
            }
            else if (IsOfficeProduct(nameUpper, pubUpper))
            {
                VerifyOffice(prog, msOfficeBlocked, officeResult);
            }
            else if (IsHancomProduct(nameUpper, pubUpper))
            {
                VerifyHancom(prog, hancomBlocked);
            }
        }
    }

    // ───── Product detection helpers ─────

    private static bool IsAdobeProduct(string nameUpper, string pubUpper)
    {
        // One vendor word in either field, or one listed product word in the name, is enough; e.g.
        // a display name containing PHOTOSHOP qualifies whatever its publisher says.
        return pubUpper.Contains("ADOBE") || nameUpper.Contains("ADOBE") ||
               nameUpper.Contains("PHOTOSHOP") || nameUpper.Contains("ILLUSTRATOR") ||
               nameUpper.Contains("PREMIERE") || nameUpper.Contains("AFTER EFFECTS") ||
               nameUpper.Contains("INDESIGN") || nameUpper.Contains("ACROBAT");
    }

    private static bool IsFreeAdobeProduct(string nameUpper)
    {
        return nameUpper.Contains("READER") || nameUpper.Contains("DIGITAL EDITIONS") ||
               nameUpper.Contains("FLASH PLAYER") || nameUpper.Contains("AIR") ||
               nameUpper.Contains("SHOCKWAVE");
    }

    /// <summary>
    /// Overload used by the Any query in VerifyAll; it normalises the raw fields exactly as the
    /// main loop does before delegating.
    /// </summary>
    private static bool IsOfficeProduct(InstalledProgramInfo prog)
    {
        var nameUpper = (prog.DisplayName ?? "").ToUpperInvariant();
        var pubUpper = (prog.Publisher ?? "").ToUpperInvariant();
        return IsOfficeProduct(nameUpper, pubUpper);
    }

    private static bool IsOfficeProduct(string nameUpper, string pubUpper)
    {
        // A suite name qualifies with any publisher; otherwise the publisher must contain
        // MICROSOFT and the name one of the app words, so a VISIO name passes with that publisher
        // and fails with any other.
        if (nameUpper.Contains("MICROSOFT OFFICE") || nameUpper.Contains("MICROSOFT 365"))
            return true;
        if (pubUpper.Contains("MICROSOFT"))
        {
            if (nameUpper.Contains("OFFICE") || nameUpper.Contains("VISIO") ||
                nameUpper.Contains("PROJECT") || nameUpper.Contains("OUTLOOK") ||
                nameUpper.Contains("WORD") || nameUpper.Contains("EXCEL") ||
                nameUpper.Contains("POWERPOINT") || nameUpper.Contains("ACCESS"))
                return true;
        }
        return false;
    }

    private static bool IsHancomProduct(string nameUpper, string pubUpper)
    {
        // Korean words are unaffected by ToUpperInvariant and are matched as written; HNC is
        // tested on the publisher only.
        return nameUpper.Contains("한글") || nameUpper.Contains("한컴") ||
               nameUpper.Contains("HANCOM") || nameUpper.Contains("HWP") ||
               pubUpper.Contains("한컴") || pubUpper.Contains("HANCOM") ||
               pubUpper.Contains("HNC");
    }

    // ───── Adobe verification ─────

    private void VerifyAdobe(InstalledProgramInfo prog, List<string> blockedDomains)
    {
        // Notes become the reason text in probe order. Bands are 80 and up Suspicious, 40 and up
        // NeedsReview with "possible" wording, otherwise NeedsReview advising a console check.
        // Without a hosts hit the most is 30 + 25 + 15 = 70, so only hosts blocking reaches
        // Suspicious.
        var notes = new List<string>();
        var illegalScore = 0;

        if (blockedDomains.Count > 0)
        {
            notes.Add($"hosts 파일에서 Adobe 인증 서버 차단 {blockedDomains.Count}건 발견");
            illegalScore += 80;
        }

        var hasCC = IsCreativeCloudInstalled();
        var hasAGS = IsAdobeGenuineServiceInstalled();
        // All three probes run whatever the name, so their findings appear in the reason even when
        // a probe cannot change the score.
        var cacheStatus = CheckAdobeLicenseCache();

        var nameUpper = (prog.DisplayName ?? "").ToUpperInvariant();
        // CC, a release year from 2019 to 2026, or the two listed ACROBAT editions mark the
        // product as needing the desktop app; e.g. a name ending in 2023 sets needsCC, and a
        // missing install then adds 30.
        var needsCC = nameUpper.Contains("CC") || nameUpper.Contains("CREATIVE CLOUD") ||
                       nameUpper.Contains("2019") || nameUpper.Contains("2020") ||
                       nameUpper.Contains("2021") || nameUpper.Contains("2022") ||
                       nameUpper.Contains("2023") || nameUpper.Contains("2024") ||
                       nameUpper.Contains("2025") || nameUpper.Contains("2026") ||
                       nameUpper.Contains("ACROBAT DC") || nameUpper.Contains("ACROBAT PRO");

        if (needsCC)
        {
            if (!hasCC) { notes.Add("Adobe Creative Cloud Desktop 미설치"); illegalScore += 30; }
            else notes.Add("Creative Cloud Desktop 설치됨");
        }

        if (!hasAGS) { notes.Add("Adobe Genuine Service 미설치 또는 제거됨"); illegalScore += 25; }
        else notes.Add("Adobe Genuine Service 설치됨");

        // A null status means the cache probe threw, so it adds neither note nor score. Only the
        // missing-cache message contains 없음, which adds 15.
        if (cacheStatus != null)
        {
            notes.Add(cacheStatus);
            if (cacheStatus.Contains("없음")) illegalScore += 15;
        }

        var reason = string.Join("; ", notes);

        // Example without a hosts hit: app missing (30) plus service missing (25) gives 55,
        // NeedsReview with "possible" wording. Service missing plus no cache gives 40, the same
        // band. Service missing alone gives 25 and falls to the last branch.
        if (illegalScore >= 80)
        {
            prog.LicenseJudgement = LicenseJudgement.Suspicious;
            prog.JudgementReason = $"비정품 강력 의심 - {reason}";
        }
        else if (illegalScore >= 40)
        {
            prog.LicenseJudgement = LicenseJudgement.NeedsReview;
            prog.JudgementReason = $"비정품 가능성, 수동 확인 필요 - {reason}";
        }
        else
        {
            // No evidence of illegal - flag for manual confirmation
            prog.LicenseJudgement = LicenseJudgement.NeedsReview;
            prog.JudgementReason = $"자동 검증에서 이상 징후 없음, Adobe Admin Console에서 확인 권장 - {reason}";
        }
    }

    /// <summary>
    /// Returns true on the first probe that finds the app: the HKLM key in the native and
    /// WOW6432Node views, then the two Program Files folders. Each probe has its own try, so a
    /// registry access error does not stop the folder checks.
    /// </summary>
    private static bool IsCreativeCloudInstalled()
    {
        string[] ccKeys = new[]
        {
            @"SOFTWARE\Adobe\Adobe Creative Cloud",
            @"SOFTWARE\WOW6432Node\Adobe\Adobe Creative Cloud"
        };
        foreach (var keyPath in ccKeys)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(keyPath);
                if (key != null) return true;
            }
            catch { /* skip */ }
        }

        string[] ccPaths = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Adobe", "Adobe Creative Cloud"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Adobe", "Adobe Creative Cloud")
        };
        foreach (var dir in ccPaths)
        {
            try { if (Directory.Exists(dir)) return true; }
            catch { /* skip */ }
        }
        return false;
    }

    /// <summary>
    /// Only the existence of either service key is tested; the service's start type or running
    /// state is not read.
    /// </summary>
    private static bool IsAdobeGenuineServiceInstalled()
    {
        try
        {
            using var svcKey = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\AGSService");
            if (svcKey != null) return true;
        }
        catch { /* skip */ }

        try
        {
            using var svcKey2 = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\AdobeGenuineService");
            if (svcKey2 != null) return true;
        }
        catch { /* skip */ }

        return false;
    }

    /// <summary>
    /// Yields one of two messages, or null if anything throws, e.g. access denied while
    /// enumerating. The cache counts as present if either folder holds at least one file anywhere
    /// below it, since AllDirectories walks the whole tree.
    /// </summary>
    private static string CheckAdobeLicenseCache()
    {
        try
        {
            var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var slStore = Path.Combine(commonAppData, "Adobe", "SLStore");
            var opDir = Path.Combine(commonAppData, "Adobe", "OperatingConfigs");
            bool slExists = Directory.Exists(slStore) && Directory.GetFiles(slStore, "*.*", SearchOption.AllDirectories).Length > 0;
            bool opExists = Directory.Exists(opDir) && Directory.GetFiles(opDir, "*.*", SearchOption.AllDirectories).Length > 0;
            return (slExists || opExists) ? "Adobe 라이선스 캐시 파일 존재" : "Adobe 라이선스 캐시 파일 없음";
        }
        catch { return null; }
    }

    // ───── Office verification ─────

    private void VerifyOffice(InstalledProgramInfo prog, List<string> blockedDomains, OfficeLicenseResult osppResult)
    {
        // Bands are 80 and up Suspicious, 70 and up NotGenuine, 30 and up NeedsReview. Below 30,
        // only a licensed, non-volume ospp result with no hosts hit becomes Genuine.
        var notes = new List<string>();
        var illegalScore = 0;

        if (blockedDomains.Count > 0)
        {
            notes.Add($"hosts 파일에서 MS Office 인증 서버 차단 {blockedDomains.Count}건 발견");
            illegalScore += 80;
        }

        if (osppResult != null)
        {
            if (osppResult.IsLicensed)
            {
                notes.Add("ospp.vbs 확인: 정품 인증됨 (" + osppResult.LicenseType + ")");
                // LicenseType carries the label chosen by ParseOsppOutput, e.g. SUBSCRIPTION/365
                // or VOLUME/KMS. A volume label adds only 10, which stays under 30 and is caught
                // again in the final bands.
                if (osppResult.LicenseType.Contains("SUBSCRIPTION") || osppResult.LicenseType.Contains("365"))
                    notes.Add("구독 라이선스 확인됨");
                else if (osppResult.LicenseType.Contains("VOLUME") || osppResult.LicenseType.Contains("KMS"))
                {
                    notes.Add("KMS/Volume 라이선스");
                    illegalScore += 10;
                }
            }
            else if (osppResult.IsUnlicensed)
            {
                // IsLicensed is false whenever any unlicensed status was seen, so every unlicensed
                // result lands here; 70 alone falls in NotGenuine.
                notes.Add("ospp.vbs 확인: 정품 인증 안됨");
                illegalScore += 70;
            }
            else if (osppResult.IsGrace)
            {
                notes.Add("ospp.vbs 확인: 유예 기간");
                // Grace alone gives 30, exactly the NeedsReview floor.
                illegalScore += 30;
            }
            else
            {
                // No status was recognised. The note carries the parser's summary, adds no score,
                // and the program ends in the final "incomplete" branch.
                notes.Add("ospp.vbs 확인 결과: " + osppResult.Summary);
            }

            if (!string.IsNullOrEmpty(osppResult.PartialKey))
                notes.Add("부분 제품 키: " + osppResult.PartialKey);
        }
        else
        {
            // Registry data found here is only noted and adds no score. Finding nothing adds 15,
            // which still leaves the program in the final "incomplete" branch.
            var regStatus = CheckOfficeRegistry();
            if (regStatus != null)
                notes.Add(regStatus);
            else
            {
                notes.Add("ospp.vbs 실행 불가, Registry에서도 라이선스 정보 미확인");
                illegalScore += 15;
            }
        }

        var reason = string.Join("; ", notes);

        // Example: a hosts hit (80) plus unlicensed (70) gives 150, Suspicious. A licensed retail
        // result with nothing else scores 0 and reaches Genuine. A licensed volume result scores
        // 10 and is held at NeedsReview with the KMS wording.
        if (illegalScore >= 80)
        {
            prog.LicenseJudgement = LicenseJudgement.Suspicious;
            prog.JudgementReason = $"비정품 강력 의심 - {reason}";
        }
        else if (illegalScore >= 70)
        {
            prog.LicenseJudgement = LicenseJudgement.NotGenuine;
            prog.JudgementReason = $"정품 인증 안됨 - {reason}";
        }
        else if (illegalScore >= 30)
        {
            prog.LicenseJudgement = LicenseJudgement.NeedsReview;
            prog.JudgementReason = $"확인 필요 - {reason}";
        }
        else if (osppResult != null && osppResult.IsLicensed && blockedDomains.Count == 0)
        {
            if (osppResult.LicenseType.Contains("VOLUME") || osppResult.LicenseType.Contains("KMS"))
            {
                prog.LicenseJudgement = LicenseJudgement.NeedsReview;
                prog.JudgementReason = $"KMS/Volume 인증 확인 - {reason}";
            }
            else
            {
                prog.LicenseJudgement = LicenseJudgement.Genuine;
                prog.JudgementReason = $"정품 인증 확인됨 - {reason}";
            }
        }
        else
        {
            prog.LicenseJudgement = LicenseJudgement.NeedsReview;
            prog.JudgementReason = $"자동 확인 불완전, 수동 확인 필요 - {reason}";
        }
    }

    /// <summary>
    /// Runs ospp.vbs /dstatus under cscript with //nologo, so only status text reaches the parser.
    /// Null means the script was not found, the output was empty or the launch threw; only the last
    /// case is logged to _errors.
    /// </summary>
    private OfficeLicenseResult QueryOfficeLicense()
    {
        var osppPath = FindOsppVbs();
        if (osppPath == null) return null;

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "cscript.exe",
                Arguments = $"//nologo \"{osppPath}\" /dstatus",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi);
            // Reading to the end before waiting avoids the standard deadlock where the child
            // blocks on a full output pipe while the parent waits. The 15-second wait comes only
            // after the read completes.
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(15000);
            return string.IsNullOrEmpty(output) ? null : ParseOsppOutput(output);
        }
        catch (Exception ex)
        {
            _errors.Add(new CollectionError
            {
                ItemName = "Office ospp.vbs 실행",
                Reason = ex.Message
            });
            return null;
        }
    }

    /// <summary>
    /// Prefers the ClickToRun InstallationPath with Office16 appended. After that it tries fixed
    /// paths in order, Office16 before Office15 and Program Files before the x86 folder, and
    /// returns null if none exists.
    /// </summary>
    private static string FindOsppVbs()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration");
            if (key != null)
            {
                var installPath = key.GetValue("InstallationPath") as string;
                if (!string.IsNullOrEmpty(installPath))
                {
                    var p = Path.Combine(installPath, "Office16", "ospp.vbs");
                    if (File.Exists(p)) return p;
                }
            }
        }
        catch { /* skip */ }

        var candidates = new[]
        {
            @"C:\Program Files\Microsoft Office\root\Office16\ospp.vbs",
            @"C:\Program Files (x86)\Microsoft Office\root\Office16\ospp.vbs",
            @"C:\Program Files\Microsoft Office\Office16\ospp.vbs",
            @"C:\Program Files (x86)\Microsoft Office\Office16\ospp.vbs",
            @"C:\Program Files\Microsoft Office\Office15\ospp.vbs",
            @"C:\Program Files (x86)\Microsoft Office\Office15\ospp.vbs"
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    private static OfficeLicenseResult ParseOsppOutput(string output)
    {
        var result = new OfficeLicenseResult();
        // Empty lines are dropped. The loop keeps the latest name and description seen, so each
        // status line is credited to the product block printed before it.
        var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        string licenseName = null;
        string licenseType = "";
        bool anyLicensed = false;
        bool anyUnlicensed = false;
        bool anyGrace = false;
        var notes = new List<string>();

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("LICENSE NAME:", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("라이선스 이름:"))
            {
                // Takes the text after the first colon, so "LICENSE NAME: X" yields "X".
                var idx = trimmed.IndexOf(':');
                if (idx >= 0) licenseName = trimmed[(idx + 1)..].Trim();
            }
            else if (trimmed.StartsWith("LICENSE DESCRIPTION:", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("라이선스 설명:"))
            {
                var idx = trimmed.IndexOf(':');
                if (idx >= 0)
                {
                    var desc = trimmed[(idx + 1)..].Trim().ToUpperInvariant();
                    // First match wins: a description containing both O365 and RETAIL maps to
                    // SUBSCRIPTION/365, and one containing VOLUME_KMSCLIENT maps to VOLUME/KMS.
                    // Unmatched text is kept upper-cased as it is.
                    licenseType = desc.Contains("SUBSCRIPTION") || desc.Contains("O365") ? "SUBSCRIPTION/365" :
                                  desc.Contains("RETAIL") ? "RETAIL" :
                                  desc.Contains("VOLUME") || desc.Contains("KMS") ? "VOLUME/KMS" :
                                  desc.Contains("TIMEBASED") || desc.Contains("TRIAL") ? "TRIAL" : desc;
                }
            }
            else if (trimmed.StartsWith("LICENSE STATUS:", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("라이선스 상태:"))
            {
                var status = trimmed.ToUpperInvariant();
                // UNLICENSED contains LICENSED and 비사용 contains 사용, so the inner test excludes
                // them. "---LICENSED---" counts as licensed, while "---UNLICENSED---" only sets
                // anyUnlicensed below.
                if (status.Contains("LICENSED") || status.Contains("사용"))
                {
                    if (!status.Contains("UNLICENSED") && !status.Contains("비사용"))
                    {
                        anyLicensed = true;
                        notes.Add((licenseName ?? "Office") + ": 인증됨 (" + licenseType + ")");
                    }
                }
                if (status.Contains("UNLICENSED") || status.Contains("비사용") || status.Contains("사용 허가 안 됨"))
                {
                    anyUnlicensed = true;
                    notes.Add((licenseName ?? "Office") + ": 미인증");
                }
                // Grace is tested on its own, so one status line can set it alongside another
                // flag.
                if (status.Contains("GRACE") || status.Contains("유예"))
                {
                    anyGrace = true;
                    notes.Add((licenseName ?? "Office") + ": 유예 기간");
                }
            }
            else if (trimmed.StartsWith("Last 5", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("마지막 5"))
            {
                // Stores the fragment after the first colon and ignores the literal None. A later
                // line overwrites an earlier one, e.g. "Last 5 characters of installed product
                // key: ABCDE" stores ABCDE.
                var idx = trimmed.IndexOf(':');
                if (idx >= 0) { var key = trimmed[(idx + 1)..].Trim(); if (!string.IsNullOrEmpty(key) && key != "None") result.PartialKey = key; }
            }
        }

        // Any unlicensed line vetoes licensed: output with one licensed and one unlicensed product
        // reports IsUnlicensed only.
        result.IsLicensed = anyLicensed && !anyUnlicensed;
        result.IsUnlicensed = anyUnlicensed;
        result.IsGrace = anyGrace;
        result.LicenseType = licenseType;
        // Summary is never empty; when no status was recognised it carries the parse-failure text.
        result.Summary = notes.Count > 0 ? string.Join(" / ", notes) : "ospp.vbs 출력 파싱 불가";
        return result;
    }

    /// <summary>
    /// Reads ProductReleaseIds from the ClickToRun configuration and tags it by the first matching
    /// word (365, Retail, Volume, all case-sensitive). Returns null when the key or value is
    /// missing or access fails.
    /// </summary>
    private static string CheckOfficeRegistry()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration");
            if (key != null)
            {
                var productId = key.GetValue("ProductReleaseIds") as string;
                if (!string.IsNullOrEmpty(productId))
                {
                    var info = "Registry 제품 ID: " + productId;
                    if (productId.Contains("365") || productId.Contains("O365")) info += " (구독 제품)";
                    else if (productId.Contains("Retail")) info += " (정품 구매)";
                    else if (productId.Contains("Volume")) info += " (볼륨 라이선스)";
                    return info;
                }
            }
        }
        catch { /* skip */ }
        return null;
    }

    // ───── Hancom verification ─────

    private void VerifyHancom(InstalledProgramInfo prog, List<string> blockedDomains)
    {
        // Bands are 80 and up Suspicious, 35 and up NeedsReview with "possible" wording, otherwise
        // NeedsReview advising the manager check. Without a hosts hit the most is 20 + 15 = 35,
        // e.g. no license service plus an empty License folder.
        var notes = new List<string>();
        var illegalScore = 0;

        if (blockedDomains.Count > 0)
        {
            notes.Add($"hosts 파일에서 한컴 인증 서버 차단 {blockedDomains.Count}건 발견");
            illegalScore += 80;
        }

        var hasLicenseService = CheckHancomLicenseService();
        if (!hasLicenseService)
        {
            notes.Add("한컴 라이선스 관리 서비스 미설치 또는 미발견");
            illegalScore += 20;
        }
        else
            notes.Add("한컴 라이선스 서비스 설치됨");

        // Registry findings are only added to the notes; they never change the score.
        var regStatus = CheckHancomRegistry();
        if (regStatus != null)
            notes.Add(regStatus);

        // Checks the program's own install folder. Only the empty-License-folder message contains
        // 없음 and adds 15; a null result (no path, no folder or an error) adds nothing.
        var fileStatus = CheckHancomLicenseFiles(prog.InstallLocation);
        if (fileStatus != null)
        {
            notes.Add(fileStatus);
            if (fileStatus.Contains("없음")) illegalScore += 15;
        }

        var reason = string.Join("; ", notes);

        if (illegalScore >= 80)
        {
            prog.LicenseJudgement = LicenseJudgement.Suspicious;
            prog.JudgementReason = $"비정품 강력 의심 - {reason}";
        }
        else if (illegalScore >= 35)
        {
            prog.LicenseJudgement = LicenseJudgement.NeedsReview;
            prog.JudgementReason = $"비정품 가능성, 수동 확인 필요 - {reason}";
        }
        else
        {
            prog.LicenseJudgement = LicenseJudgement.NeedsReview;
            prog.JudgementReason = $"자동 검증에서 이상 징후 없음, 한컴 라이선스 관리자에서 확인 권장 - {reason}";
        }
    }

    /// <summary>
    /// Returns true as soon as any of the four service keys exists; an access error on one key
    /// moves on to the next.
    /// </summary>
    private static bool CheckHancomLicenseService()
    {
        string[] serviceKeysToCheck = new[]
        {
            @"SYSTEM\CurrentControlSet\Services\HncLicenseSvc",
            @"SYSTEM\CurrentControlSet\Services\HncLicenseService",
            @"SYSTEM\CurrentControlSet\Services\HancomLicense",
            @"SYSTEM\CurrentControlSet\Services\HnSvc"
        };
        foreach (var svcKey in serviceKeysToCheck)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(svcKey);
                if (key != null) return true;
            }
            catch { /* skip */ }
        }
        return false;
    }

    /// <summary>
    /// Scans each root's subkeys and returns the first hit. For each subkey it tries, in order, a
    /// LicenseType value, a SerialNumber value, then a grandchild key whose name contains License.
    /// The inner try skips one unreadable subkey without abandoning the rest of that root.
    /// </summary>
    private static string CheckHancomRegistry()
    {
        string[] hncPaths = new[]
        {
            @"SOFTWARE\HNC",
            @"SOFTWARE\Hnc",
            @"SOFTWARE\WOW6432Node\HNC",
            @"SOFTWARE\WOW6432Node\Hnc"
        };

        foreach (var hPath in hncPaths)
        {
            try
            {
                using var hKey = Registry.LocalMachine.OpenSubKey(hPath);
                if (hKey == null) continue;
                foreach (var sub in hKey.GetSubKeyNames())
                {
                    try
                    {
                        using var sKey = hKey.OpenSubKey(sub);
                        if (sKey == null) continue;
                        var lt = sKey.GetValue("LicenseType");
                        if (lt != null) return "한컴 라이선스 타입: " + lt;
                        var serial = sKey.GetValue("SerialNumber");
                        if (serial != null)
                        {
                            var s = serial.ToString();
                            // Serials longer than 8 characters show only their first 4, so a
                            // 12-character serial becomes four characters plus an ellipsis; 8 or
                            // fewer show none.
                            return s.Length > 8 ? "한컴 시리얼 등록됨 (앞 4자리: " + s[..4] + "...)" : "한컴 시리얼 등록됨";
                        }
                        foreach (var sub2 in sKey.GetSubKeyNames())
                        {
                            if (sub2.Contains("License", StringComparison.OrdinalIgnoreCase))
                                return $"한컴 라이선스 Registry 키 존재 ({hPath}\\{sub}\\{sub2})";
                        }
                    }
                    catch { /* skip */ }
                }
            }
            catch { /* skip */ }
        }
        return null;
    }

    /// <summary>
    /// A License subfolder, when present, decides alone by its top-level file count. Otherwise any
    /// *.lic file directly in the install folder gives the "present" message; with neither, the
    /// result is null.
    /// </summary>
    private static string CheckHancomLicenseFiles(string installLocation)
    {
        if (string.IsNullOrEmpty(installLocation) || !Directory.Exists(installLocation))
            return null;

        try
        {
            var licDir = Path.Combine(installLocation, "License");
            if (Directory.Exists(licDir))
            {
                var files = Directory.GetFiles(licDir).Length;
                return files > 0 ? $"한컴 License 폴더에 파일 {files}개 존재" : "한컴 License 폴더는 있으나 라이선스 파일 없음";
            }

            var licFiles = Directory.GetFiles(installLocation, "*.lic", SearchOption.TopDirectoryOnly).Length;
            if (licFiles > 0)
                return "한컴 설치 경로에 라이선스 파일 존재";
        }
        catch { /* skip */ }
        return null;
    }

    // ───── hosts file ─────

    private HashSet<string> ReadBlockedHosts()
    {
        // Case-insensitive, so upper-case entries still match the lower-case target lists. The set
        // keeps every name mapped to a loopback or zero address, including ordinary entries like
        // localhost; only the target names are looked up later.
        var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The path is the system folder plus drivers\etc\hosts. A missing file yields an empty
            // set and logs no error.
            var hostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "drivers", "etc", "hosts");
            if (!File.Exists(hostsPath)) return blocked;

            foreach (var line in File.ReadAllLines(hostsPath))
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#')) continue;
                var parts = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && (parts[0] == "127.0.0.1" || parts[0] == "0.0.0.0" || parts[0] == "::1"))
                {
                    for (int i = 1; i < parts.Length; i++)
                    {
                        if (parts[i].StartsWith('#')) break;
                        blocked.Add(parts[i]);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A read failure is logged, and whatever was collected before it is still returned for
            // matching.
            _errors.Add(new CollectionError
            {
                ItemName = "hosts 파일 분석",
                Reason = "읽기 실패: " + ex.Message
            });
        }
        return blocked;
    }

    private static List<string> FindBlockedDomains(HashSet<string> blockedHosts, string[] targetDomains)
    {
        // Keeps the target list's order and exact names only; the result feeds both the summary
        // notes and each verifier's hit count.
        return targetDomains.Where(blockedHosts.Contains).ToList();
    }
}

/// <summary>
/// Filled only by ParseOsppOutput. IsLicensed and IsUnlicensed are never both true, IsGrace can
/// accompany either, and LicenseType holds the label from the last description line seen, or empty
/// if there was none.
/// </summary>
internal class OfficeLicenseResult
{
    public bool IsLicensed { get; set; }
    public bool IsUnlicensed { get; set; }
    public bool IsGrace { get; set; }
    public string LicenseType { get; set; } = "";
    public string PartialKey { get; set; }
    public string Summary { get; set; } = "";
}
