using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;
using PELDEBEX.Config;

namespace PELDEBEX.Utils.Mail
{
    /// <summary>
    /// The project's POP3 adapter: hands the protocol work to MailKit's Pop3Client. Deletions take
    /// effect when the session ends (QUIT), at Disconnect or at the next Connect.
    /// </summary>
    public class MailBeePop3 : MailBeeClient<Pop3Client>, IPop3Provider
    {
        private static readonly Dictionary<AuthenticationMethods, string> s_saslMechanisms =
            new Dictionary<AuthenticationMethods, string>
            {
                { AuthenticationMethods.SaslLogin, "LOGIN" },
                { AuthenticationMethods.SaslPlain, "PLAIN" },
                { AuthenticationMethods.SaslCramMD5, "CRAM-MD5" },
            };

        /// <summary>
        /// Logs in with that method alone.
        /// </summary>
        public bool Login(string username, string password, AuthenticationMethods method)
        {
            return Run(() =>
            {
                var credentials = new NetworkCredential(username, password);
                if (s_saslMechanisms.TryGetValue(method, out var mechanism))
                {
                    Client.Authenticate(SaslMechanism.Create(mechanism, credentials));
                    return true;
                }

                // USER/PASS or APOP: no SASL mechanism is offered, and the other of the two is
                // taken out of the capabilities.
                Client.AuthenticationMechanisms.Clear();
                Client.Capabilities &= method == AuthenticationMethods.Apop ? ~Pop3Capabilities.User : ~Pop3Capabilities.Apop;
                Client.Authenticate(credentials);
                return true;
            });
        }

        /// <summary>
        /// The login methods that the server offers.
        /// </summary>
        public AuthenticationMethods GetSupportedAuthMethods()
        {
            var methods = AuthenticationMethods.None;
            if (Client.Capabilities.HasFlag(Pop3Capabilities.User))
            {
                methods |= AuthenticationMethods.Regular;
            }
            if (Client.Capabilities.HasFlag(Pop3Capabilities.Apop))
            {
                methods |= AuthenticationMethods.Apop;
            }
            foreach (var mechanism in s_saslMechanisms.Where(m => Client.AuthenticationMechanisms.Contains(m.Value)))
            {
                methods |= mechanism.Key;
            }
            return methods;
        }

        /// <summary>
        /// UIDL, in server order.
        /// </summary>
        public IList<string> GetMessageUids()
        {
            return Run(() => Client.GetMessageUids());
        }

        public IList<Tuple<int, int>> GetBatchUidSet(List<int> positions, int count)
        {
            return Runs(Batch(positions.OrderBy(p => p), count, long.MaxValue, p => 0, (last, next) => next == last + 1), p => p);
        }

        public IList<MailHeader> DownloadHeaders(int first, int count)
        {
            return Run(() => Client.GetMessageHeaders(first - 1, count)
                .Select((headers, i) => new MailHeader(Client.GetMessageUid(first - 1 + i), ReceivedDate(headers),
                    Client.GetMessageSize(first - 1 + i)))
                .ToList());
        }

        public IList<Tuple<int, int>> GetBatchDownloadSet(Dictionary<int, MailHeader> headers, int count, long size)
        {
            return Runs(Batch(headers.OrderBy(h => h.Key), count, size, h => h.Value.Size, (last, next) => next.Key == last.Key + 1), h => h.Key);
        }

        public IList<IMailMessage> DownloadEntireMessages(int first, int count)
        {
            return Run(() => Client.GetMessages(first - 1, count)
                .Select((message, i) => (IMailMessage)new MailMessage(message, Client.GetMessageUid(first - 1 + i),
                    ReceivedDate(message.Headers), Client.GetMessageSize(first - 1 + i)))
                .ToList());
        }

        public void DeleteMessages(int first, int count)
        {
            Run(() =>
            {
                Client.DeleteMessages(first - 1, count);
                return true;
            });
        }

        private static IList<Tuple<int, int>> Runs<T>(IEnumerable<IList<T>> batches, Func<T, int> position)
        {
            return batches.Select(batch => Tuple.Create(position(batch[0]), batch.Count)).ToList();
        }

        /// <summary>
        /// POP3 keeps no arrival time: the time of the newest Received header, else the Date
        /// header, in UTC; DateTime.MinValue when there is neither.
        /// </summary>
        private static DateTime ReceivedDate(HeaderList headers)
        {
            var received = headers[HeaderId.Received];
            var text = received != null ? received.Substring(received.LastIndexOf(';') + 1) : headers[HeaderId.Date];
            return text != null && DateUtils.TryParse(text, out DateTimeOffset date) ? date.UtcDateTime : DateTime.MinValue;
        }
    }
}
