namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain
{
    /// <summary>
    /// Links the order number Sectigo reports back to the panel order's <c>ForeignOrderNumber</c>.
    /// </summary>
    public sealed record SectigoReportEntry(long OrderNumber, string ForeignOrderNumber);
}
