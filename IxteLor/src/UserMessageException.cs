namespace IxteLor
{
    /// <summary>
    /// Exception that is nicely displayed within groundwork message box.
    /// </summary>
    public class UserMessageException : System.Exception, IUserMessageException
    {
        private readonly string userMessage;

        /// <summary>
        /// Constructor for UserMessageException.
        /// </summary>
        /// <param name="userMessage">The error message that is to be shown to the User.</param>
        public UserMessageException(string userMessage) : base(userMessage)
        {
            // The user message is also the exception's Message, so logs and the UI show the same
            // text.
            this.userMessage = userMessage;
        }

        /// <summary>
        /// Constructor for UserMessageException.
        /// </summary>
        /// <param name="userMessage">The error message that is to be shown to the User.</param>
        /// <param name="innerException">The <see cref="Exception"/> on the inside.</param>
        public UserMessageException(string userMessage, System.Exception innerException) : base(userMessage, innerException)
        {
            this.userMessage = userMessage;
        }

        /// <summary>
        /// Returns the user message.
        /// </summary>
        /// <returns></returns>
        public string GetUserMessage()
        {
            return userMessage;
        }

        /// <summary>
        /// Gets or sets wether the <see cref="UserMessageException"/> is minor.
        /// </summary>
        public bool IsMinor
        {
            // Defaults to false. ExceptionHandlingAspect copies its own IsMinor into this property
            // when wrapping an exception.
            get;
            set;
        }
    }
}
