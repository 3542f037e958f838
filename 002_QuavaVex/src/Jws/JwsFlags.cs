namespace QuavaVex.Jws
{
    /// <summary>
    /// Represents message attributes that are flags which strictly affect an individual
    /// message past the disposition of being forwarded or a reply.
    /// </summary>
    public class JwsFlags
    {
        /// <summary>
        /// Gets or sets a value indicating whether the message has been read by mail user agent.
        /// </summary>
        /// <value><see langword="true"/> if message has been read; otherwise, <see langword="false"/>.</value>
        public bool? read { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the message has state flagged.
        /// </summary>
        /// <value><see langword="true"/> if message is flagged; otherwise, <see langword="false"/>.</value>
        public bool? flagged { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the message was recently delivered.
        /// </summary>
        /// <value><see langword="true"/> if message has been delivered recently; otherwise, <see langword="false"/>.</value>
        public bool? recent { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the message has been forwarded.
        /// </summary>
        /// <value><see langword="true"/> if message has been forwarded; otherwise, <see langword="false"/>.</value>
        public bool? forwarded { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the message has been answered.
        /// </summary>
        /// <value><see langword="true"/> if the message has been answered; otherwise, <see langword="false"/>.</value>
        public bool? answered { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the message has been flagged by the mail server spam filter.
        /// </summary>
        /// <value><see langword="true"/> if the message is considered and spam; otherwise, <see langword="false"/>.</value>
        public bool? spam { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the message has been flagged by the mail server spam filter.
        /// </summary>
        /// <value><see langword="true"/> if the message is not considered and spam; otherwise, <see langword="false"/>.</value>
        public bool? ham { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the email address was found in the primary account owner's address book.
        /// </summary>
        /// <value><see langword="true"/> if the email address is in the account address book; otherwise, <see langword="false"/>.</value>
        public bool? addressBook { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the message has been sent from the primary account owner's email address.
        /// </summary>
        /// <value><see langword="true"/> if the message was sent; otherwise, <see langword="false"/>.</value>
        public bool? sent { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the primary account owner's email address was not explicitly in any recipient
        /// (to, cc, bcc, delivered-to) headers.
        /// </summary>
        /// <value><see langword="true"/> if the email address was not explicitly in any recipient headers; otherwise, <see langword="false"/>.</value>
        public bool? notMyMail { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether message is determined to be a phishing message based on analysis
        /// of the contents of the email by the web mail server.
        /// </summary>
        /// <value><see langword="true"/> if determined to be a phishing message; otherwise, <see langword="false"/>.</value>
        public bool? phished { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether message has a certain indicator (currently based on various logic) that
        /// the account (sender) has been compromised.
        /// </summary>
        /// <value><see langword="true"/> if determined to the sender was compromised; otherwise, <see langword="false"/>.</value>
        public bool? senderCompromised { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether message is in a deleted state.
        /// </summary>
        /// <value><see langword="true"/> if message has been deleted; otherwise, <see langword="false"/>.</value>
        public bool? stateDeleted { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether  message is in a new state.
        /// </summary>
        /// <value><see langword="true"/> if message is new; otherwise, <see langword="false"/> .</value>
        public bool? stateNew { get; set; }
    }
}
