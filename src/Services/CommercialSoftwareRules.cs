/*
 * Three public string arrays of keywords: product and vendor names; update, runtime and package
 * phrases; and release-type words. The class holds data only and performs no matching. Case
 * handling, and which list prevails when a name contains words from several of them, are decided
 * wherever the arrays are read.
 */
namespace PCInspection.Agent.Services;

public static class CommercialSoftwareRules
{
    public static readonly string[] IncludeKeywords = new[]
    {
        "Microsoft Office", "Microsoft 365", "Office", "Visio", "Project",
        "Adobe", "Acrobat", "Photoshop", "Illustrator", "Premiere",
        "Autodesk", "AutoCAD", "3ds Max", "Revit",
        "Hancom", "한컴", "한글", "HWP",
        "AhnLab", "V3", "알약", "ESTsoft", "알툴즈",
        "JetBrains", "IntelliJ", "PyCharm", "WebStorm", "Rider", "Visual Studio",
        "VMware", "Parallels",
        "MATLAB", "MathWorks", "SPSS", "Minitab",
        "WinRAR", "Bandizip",
        "SketchUp", "SolidWorks", "CATIA", "Siemens",
        "Oracle", "SQL Server", "Tableau", "Power BI", "SAP",
        "Zoom", "TeamViewer", "AnyDesk"
    };

    public static readonly string[] ExcludeKeywords = new[]
    {
        "Windows Update", "Hotfix", "Security Update", "Update for Windows",
        "Update for Microsoft", "Microsoft Visual C++ Redistributable",
        "Microsoft Visual C++ 20", ".NET Runtime", ".NET Framework",
        "Language Pack", "Driver Package", "SDK", "Browser Update Helper",
        "Service Pack", "Cumulative Update", "Feature Pack"
    };

    /// <summary>
    /// Hotfix and Security Update also appear in ExcludeKeywords, and Update occurs inside several
    /// of its entries.
    /// </summary>
    public static readonly string[] ExcludeReleaseTypes = new[]
    {
        "Hotfix", "Security Update", "Update"
    };
}
