namespace ZALDEREL.Checklist.Domain;

public static class ProductTerminology
{
    /// <summary>
    /// Returns mirinorText only for the Mirinor build; every other profile gets zalderelText.
    /// </summary>
    public static string Current(string zalderelText, string mirinorText)
        => ProductProfiles.Current.Id == ProductProfiles.Mirinor.Id ? mirinorText : zalderelText;
}
