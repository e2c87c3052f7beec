/*
 * Declares a disposable input-to-output file transform that returns a string dictionary.
 */
using System;
using System.Collections.Generic;

namespace AlbeRix.Logs
{
    public interface IFileTransform : IDisposable
    {
        Dictionary<string, string> Transform(string inputFile, string outputFile);
    }
}
