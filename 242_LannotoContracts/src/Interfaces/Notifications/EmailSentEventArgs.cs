/*
 * Event types for a sent email. EmailSentEventArgs carries an exception, if there was one, and an
 * integer token. EmailSentEventHandler is the delegate signature, taking a sender and those args.
 * The args class does not derive from EventArgs.
 */
using System;

namespace Lannoto.Contracts.Interfaces.Notifications
{
    public static class EventHandlers
    {
        public class EmailSentEventArgs
        {
            private Exception error;
            private int token;

            public Exception Error
            {
                get
                {
                    return error;
                }
                set
                {
                    error = value;
                }
            }

            public int Token
            {
                get
                {
                    return token;
                }
                set
                {
                    token = value;
                }

            }

            public EmailSentEventArgs()
            {
            }
            /// <summary>
            /// The parameters share the property names but assign the fields directly.
            /// </summary>
            public EmailSentEventArgs(Exception Error, int Token)
            {
                error = Error;
                token = Token;
            }
        }

        public delegate void EmailSentEventHandler(object sender, EmailSentEventArgs e);
    }
}
