/*
 * Marks journal reader failures with an error label and a retry flag.
 */
using System;

namespace RenvaLia.Sync.Exceptions
{
    public interface IJournalReaderException
    {
        String ErrorLabel { get; }

        Boolean isRetriable();
    }
}
