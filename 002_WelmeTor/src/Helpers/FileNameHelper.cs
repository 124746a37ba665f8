namespace WelmeTor.Helpers;

/// <summary>File-name helpers shared by the capture and upload paths.</summary>
public static class FileNameHelper
{
    /// <summary>Replaces each character the file system refuses in a file name with '_'.</summary>
    public static string SanitizeFileName(string name) => Services.CloudStorage.CloudUploadService.SanitizeFileName(name);
}
