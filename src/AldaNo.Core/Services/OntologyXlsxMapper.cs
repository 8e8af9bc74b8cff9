/*
 * Two immutable records hold import counts and warnings; the preview also carries the parsed
 * spreadsheet data.
 */
using System.Collections.Generic;

namespace AldaNo.Core.Services;

public record OntologyImportPreview(
    int EntitiesToCreate,
    int EntitiesToUpdate,
    int LegacyAliasRows,
    int BindingRows,
    int NewMemberModels,
    IReadOnlyList<string> Warnings,
    OntologyXlsxService.OntologyXlsxData Data,
    int PredicateRows = 0);

/// <summary>
/// Like PredicateRows in the preview, PredicatesAdded is optional and is zero when a caller omits
/// it.
/// </summary>
public record OntologyImportResult(
    int EntitiesCreated,
    int EntitiesUpdated,
    int SynonymsAdded,
    int BindingsAdded,
    int BindingsUpdated,
    IReadOnlyList<string> Warnings,
    int PredicatesAdded = 0);
