namespace Dorneno.DornenoDoc
{
    /// <summary>
    /// The default computer actions (/DefaultComputerActions.asmx), implemented by
    /// <see cref="DefaultComputerAction"/>; the computer-action step calls their methods by
    /// reflection.
    /// </summary>
    public interface IDefaultComputerAction
    {
    }

    /// <summary>
    /// The PDF conversion computer actions (/DornenoPDFConversion.asmx), implemented by
    /// <see cref="PDFConvertorComputerAction"/>; the computer-action step calls their methods by
    /// reflection.
    /// </summary>
    public interface IPDFConvertorComputerAction
    {
    }
}
