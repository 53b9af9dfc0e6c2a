/*
 * Declares the enums exchanged with the native parser. Their numeric values must match the native
 * side exactly, since they cross the boundary as plain integers.
 */
namespace Parser
{
    public enum PageDuplex : uint
    {
        None = 0,
        NextPageSide,
        FrontPageSide,
        BackPageSide,
    }

    public enum ParserParamType : uint
    {
        Generic = 0,
        Feature,
        Device,
        Modifier,
    }

    /// <summary>
    /// IsParserErrorCode treats only Continue and PageLimitReached as non-errors, so Finished and
    /// codes from 100 up count as errors there.
    /// </summary>
    public enum ParserReturnCode : int
    {
        // Errors
        InvalidDataError = -1,
        MemoryError = -2,
        DeviceError = -3,
        FontError = -4,
        RenderingNotSupportedError = -5,
        CannotCreateOutputFileError = -6,
        CannotWriteToOutputFileError = -7,
        CannotOpenIccFileError = -8,
        CannotReadIccFileError = -9,
        InvalidIccProfileError = -10,
        CannotAccessFontFileError = -11,
        FreeTypeIncrementalInterfaceDisabledError = -12,
        CannotOpenFontMapFileError = -13,
        CannotReadFontMapFileError = -14,
        InvalidFontMapFileError = -15,
        InvalidParameterError = -16,
        CannotCreateTempFile = -17,
        CannotSeekTempFile = -18,
        CannotWriteTempFile = -19,
        CannotReadTempFile = -20,
        SymbolSetError = -21,
        PatternError = -22,
        CannotSeekInputFileError = -23,
        CannotReadInputFileError = -24,
        CannotLoadGhostscriptLibrary = -25,
        GhostscriptError = -26,
        InternalError = -100,
        UnknownError = -200,
        ExceptionOccuredError = -300,
        ProcessingAborted = -400,

        // Success / Continue
        Finished = 0,
        /// <summary>
        /// Implicit values: Continue is 1 and NoError is 2.
        /// </summary>
        Continue,
        NoError,
        PageLimitReached = 50,
        HeaderComplete = 100,
        /// <summary>
        /// Implicit values: GenericDataAvailable is 101 and UnknownCommand is 102.
        /// </summary>
        GenericDataAvailable,
        UnknownCommand,
    }
}
