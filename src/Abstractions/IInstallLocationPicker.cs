namespace Torsario.Launcher.Abstractions;

/// <summary>Kurulum klasörü seçimi; null = kullanıcı vazgeçti.</summary>
public interface IInstallLocationPicker
{
    /// <summary>
    /// requiredBytes is the space the install needs; the result is the chosen folder.
    /// </summary>
    string? Pick(string gameName, string folderName, long requiredBytes);
}
