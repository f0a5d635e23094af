using System;
using System.Collections.Generic;
using MailKit;
using MailKit.Security;

namespace PELDEBEX.Utils.Mail
{
    /// <summary>
    /// What the IMAP and POP3 adapters share: one MailKit client per New(), the connection, the
    /// login, and how a failed call is reported.
    /// </summary>
    public abstract class MailBeeClient<TClient> where TClient : MailService, new()
    {
        private static readonly Dictionary<SslStartupMode, SecureSocketOptions> s_socketOptions =
            new Dictionary<SslStartupMode, SecureSocketOptions>
            {
                { SslStartupMode.None, SecureSocketOptions.None },
                { SslStartupMode.ExplicitSsl, SecureSocketOptions.StartTls },
                { SslStartupMode.ImplicitSsl, SecureSocketOptions.SslOnConnect },
            };

        protected TClient Client { get; private set; }
        public bool IsDisposed { get; private set; } = true;
        public bool ThrowExceptions { get; set; }
        public SslStartupMode SslMode { get; set; }
        public event EventHandler<ErrorEventArgs> ErrorOccurred;

        public virtual void New()
        {
            Client = new TClient();
            IsDisposed = false;
        }

        /// <summary>
        /// Ends the session that is still open, if any, and opens a new one.
        /// </summary>
        public bool Connect(string server, int port)
        {
            return Run(() =>
            {
                Client.Disconnect(true);
                Client.Connect(server, port, s_socketOptions[SslMode]);
                return true;
            });
        }

        public bool Login(string username, string password)
        {
            return Run(() =>
            {
                Client.Authenticate(username, password);
                return true;
            });
        }

        public void Disconnect()
        {
            Run(() =>
            {
                Client.Disconnect(true);
                return true;
            });
        }

        public void Dispose()
        {
            Client.Dispose();
            IsDisposed = true;
        }

        /// <summary>
        /// Runs one call to the server. A failure raises ErrorOccurred, final when the connection
        /// went with it; then it is thrown again when ThrowExceptions is set, else the call gives
        /// the default value.
        /// </summary>
        protected T Run<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Exception e)
            {
                ErrorOccurred?.Invoke(this, new ErrorEventArgs(e, !Client.IsConnected));
                if (ThrowExceptions)
                {
                    throw;
                }
                return default(T);
            }
        }

        /// <summary>
        /// Splits items, in order, into batches of at most count items and at most size in all; an
        /// item larger than size goes alone. A new batch also starts where follows(last, next) is
        /// false.
        /// </summary>
        protected static List<IList<T>> Batch<T>(IEnumerable<T> items, int count, long size,
            Func<T, long> sizeOf, Func<T, T, bool> follows)
        {
            var batches = new List<IList<T>>();
            IList<T> batch = null;
            long batchSize = 0;
            foreach (var item in items)
            {
                if (batch == null || batch.Count >= count || batchSize + sizeOf(item) > size
                    || !follows(batch[batch.Count - 1], item))
                {
                    batch = new List<T>();
                    batchSize = 0;
                    batches.Add(batch);
                }
                batch.Add(item);
                batchSize += sizeOf(item);
            }
            return batches;
        }
    }
}
