/*
 * Holds one invitation recipient. InviteAndStamp serializes it to JSON, and each public property
 * name becomes a key in the body that SendInvitation posts.
 */
using System;

namespace DorriZa
{
    class Costumer
    {
        /// <summary>
        /// Fills in a fixed sender name and sender email, so these keys appear in the JSON. With
        /// the three-argument form they are dropped.
        /// </summary>
        public Costumer(String _consumerEmail, String _referenceNumber, String _consumerName, Model.ServiceReview _serviceReviewInvitation)
        {
            this.consumerEmail = _consumerEmail;
            this.referenceNumber = _referenceNumber;
            this.consumerName = _consumerName;
            this.senderEmail = "kundeservice@company.example";
            this.serviceReviewInvitation = _serviceReviewInvitation;
            this.senderName = "Energi Kundeservice";
        }

        /// <summary>
        /// Uses the email as the reference number. The sender fields stay null and are left out of
        /// the JSON, because InviteAndStamp ignores nulls.
        /// </summary>
        public Costumer(String _consumerEmail, String _consumerName, Model.ServiceReview _serviceReviewInvitation)
        {
            this.consumerEmail = _consumerEmail;
            this.referenceNumber = _consumerEmail;
            this.serviceReviewInvitation = _serviceReviewInvitation;
            this.consumerName = _consumerName;
        }

        public string consumerEmail { get; set; }
        /// <summary>
        /// Neither constructor sets replyTo, so it stays null and is left out of the serialized
        /// body.
        /// </summary>
        public string replyTo { get; set; }
        public string referenceNumber { get; set; }
        public string consumerName { get; set; }
        public string senderEmail { get; set; }
        /// <summary>
        /// Nests the ServiceReview settings. Every recipient in a run refers to the single instance
        /// that Main builds.
        /// </summary>
        public Model.ServiceReview serviceReviewInvitation { get; set; }
        public string senderName { get; set; }
    }


}
