/*
 * Holds a target path and ModelFormat, defaulting to an empty path and Folder.
 */
using AldaNo.Core.Models;

namespace AldaNo.UI.Components;

public class SaveAsResult
{
	public string Path { get; set; } = "";
	public ModelFormat Format { get; set; } = ModelFormat.Folder;
}
