using System;

namespace PELDEBEX.Utils.Mail
{
    /// <summary>
    /// A downloaded message, with the UID, received date and size it was downloaded with.
    /// </summary>
    public interface IMailMessage
    {
        string Subject { get; }
        string Uid { get; }
        DateTime DateReceived { get; }
        long Size { get; }
        /// <summary>
        /// Adds a header; with replace true, it takes the place of any header of that name.
        /// </summary>
        void AddHeader(string name, string value, bool replace);
        /// <summary>
        /// Writes the whole message to path as .eml; false when it cannot be written.
        /// </summary>
        bool Save(string path);
    }
}
