/*
 * Holds the name and folder path of a new project, plus optional tenant domain and ID; it has no
 * behaviour.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AnalysisServices.Tabular;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

public class NewProjectResult
{
	public string Name { get; set; } = "";
	public string FolderPath { get; set; } = "";
	public string? TenantDomain { get; set; }
	public string? TenantId { get; set; }
}
