namespace Email
{
    /// <summary>
    /// A mail to send with <see cref="Dorneno.DornenoApp.IAppEmail.SendEmail"/>.
    /// </summary>
    public class SendEmailParameter
    {
        /// <summary>
        /// Address of the receiver(s).
        /// </summary>
        public string To { get; set; }

        /// <summary>
        /// Address of the sender.
        /// </summary>
        public string From { get; set; }

        /// <summary>
        /// Subject of the mail.
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// HTML body of the mail.
        /// </summary>
        public string HtmlBodyText { get; set; }

        /// <summary>
        /// The mail is not checked for spam.
        /// </summary>
        public bool SkipSpamDetection { get; set; }

        /// <summary>
        /// Address that replies go to; empty for the sender.
        /// </summary>
        public string ReplyTo { get; set; }

        /// <summary>
        /// Paths of the files attached to the mail.
        /// </summary>
        public System.Collections.Generic.List<string> Attachments { get; } = new System.Collections.Generic.List<string>();
    }
}
