/*
 * Enums for report status filters and provenance match levels, where the first member of each is
 * its zero default.
 */
namespace PribeTro.Windows.Services;

public enum ReportStatusFilter
{
    All,
    Draft,
    Approved
}

public enum ProvenanceMatchLevel
{
    DirectEvidence,
    Supported,
    TemplateOrNotice,
    ReviewRecommended
}
