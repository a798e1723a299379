/// <summary>
/// Const values are copied into each use at compile time, so edits need a rebuild.
/// </summary>
internal static class AssemblyVersionInfo
{
    public const string Copyright = "© 2018 Northwind Controls Ltd";

    public const string CurrentVersion = "2.0.0.819";

    public const string CurrentFileVersion = "2.0.0.819";

    public const string AssemblyCompany = "Northwind Controls Ltd";

    public const string AssemblyProduct = "Calrito OPC UA .NET Standard Toolkit";
}
