/*
 * Simulated journal-unavailable exception that carries a provider and an error label, and always
 * reports itself as retriable.
 */
using System;

namespace RenvaLia.Sync.Exceptions
{
    class SimulatedJournalUnavailableException : Exception, IJournalUnavailableException
    {
        /// <summary>
        /// The parameterless form defaults to DYNAMODB and the literal label "message".
        /// </summary>
        public SimulatedJournalUnavailableException() : this(JournalProvider.DYNAMODB, "message")
        { }
        
        public SimulatedJournalUnavailableException(JournalProvider journalProvider, string errorLabel)
        {
            ErrorLabel = errorLabel;
            JournalProvider = journalProvider;
        }

        public string ErrorLabel
        {
            get;
            protected set;
        }

        public JournalProvider JournalProvider
        {
            get;
            protected set;
        }

        /// <summary>
        /// Returns true whatever the provider or label.
        /// </summary>
        public bool isRetriable()
        {
            return true;
        }
    }
}
