namespace ZenroBex;

/// <summary>Postep dla UI: co sie dzieje + ile zrobione.</summary>
public class Progress
{
    public string? Phase { get; set; }
    /// <summary>
    /// The UI clamps Percent to 0..100. A FilesTotal of 0 shows only CurrentFile.
    /// </summary>
    public int Percent { get; set; }
    public int FilesDone { get; set; }
    public int FilesTotal { get; set; }
    public string? CurrentFile { get; set; }
}
