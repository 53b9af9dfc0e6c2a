namespace IppConverter.Exceptions
{
    using System;

    /// <summary>
    /// Представляет исключение конвертора IPP.
    /// </summary>
    public class IppConverterException : Exception
    {
        /// <summary>
        /// Получает тип ошибки обрабатываемого ответа сервера.
        /// </summary>
        public IppMessageErrorType MessageErrorType { get; private set; }
        
        /// <summary>
        /// Создает пустое исключение <see cref="IppConverterException"/>.
        /// </summary>
        public IppConverterException()
        {
        }

        /// <summary>
        /// Создает исключение <see cref="IppConverterException"/> с заданным сообщением об ошибке.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        public IppConverterException(string message) : base(message)
        {
        }

        /// <summary>
        /// Создает исключение <see cref="IppConverterException"/> с заданным сообщением об ошибке и 
        /// включает ссылку на внутреннее исключение, вызвавшее данное исключение.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение является причиной данного исключения.</param>
        public IppConverterException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Создает исключение <see cref="IppConverterException"/> с заданным сообщением об ошибке и 
        /// типом ошибки обработки ответа сервера.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="messageErrorType">Тип ошибки обработки ответа сервера.</param>
        public IppConverterException(string message, IppMessageErrorType messageErrorType) : base(message)
        {
            // This is the only place MessageErrorType is set, since its setter is private.
            // Exceptions built with the other constructors keep the enum's default zero value, so
            // a handler cannot tell whether a category was given. This overload also carries no
            // inner exception, so a conversion error cannot keep both a category and its cause.
            this.MessageErrorType = messageErrorType;
        }
    }
}
