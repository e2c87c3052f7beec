/*
 * Checks that a path has a legal length and legal characters, throwing PathTooLongException or
 * InvalidResourceNameException at the first violation. Lengths are measured as UTF-8 bytes or as
 * UTF-16 chars, depending on the configured PathLengthEvalType. Three limits apply: one for the
 * whole path, one for a whole folder path and one for a single path component.
 */
using System;
using System.IO;
using System.Text;

using RenvaLia.Cache.Exceptions;

using IxbeRex.Cache;
using IxbeRex.Cache.Exceptions;

 using log4net;

namespace RenvaLia.Cache
{
    public class PathValidator
    {
        private readonly uint maxPathLength;
        private readonly uint maxFolderPathLength;
        private readonly uint maxPathComponentLength;
        private readonly PathLengthEvalType pathLengthEvalType;

        public PathValidator(uint maxPathLength, uint maxFolderPathLength, uint maxPathComponentLength, PathLengthEvalType pathLengthEvalType)
        {
            this.maxPathLength = maxPathLength;
            this.maxFolderPathLength = maxFolderPathLength;
            this.maxPathComponentLength = maxPathComponentLength;
            this.pathLengthEvalType = pathLengthEvalType;
        }

        public void ValidatePath(string path, bool isDirectory)
        {
            if (isDirectory)
            {
                ValidateDirectory(path);
            }
            else
            {
                this.Validate(path);
            }
        }

        public void ValidateDirectory(string dirPath)
        {
            // A directory must fit maxFolderPathLength and, through Validate, maxPathLength as
            // well, so the smaller of the two limits governs.
            if (GetPathLength(dirPath) > this.maxFolderPathLength) {
                throw new PathTooLongException();
            }
            this.Validate(dirPath);
        }

        public void Validate(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidResourceNameException("Empty path is invalid");
            }
            if (GetPathLength(path) > this.maxPathLength)
            {
                throw new PathTooLongException();
            }
            if (path.IndexOfAny(Path.GetInvalidPathChars()) > -1)
            {
                throw new InvalidResourceNameException(path + " contains invalid characters");
            }
            // Walks the components from last to first by stripping the file name on each pass; for
            // \docs\report.txt it checks report.txt, then docs, then stops because \ has no file
            // name.
            while (true)
            {
                string resourceName = Path.GetFileName(path);
                if (string.IsNullOrEmpty(resourceName))
                {
                    return;
                }
                if (GetPathLength(resourceName) > this.maxPathComponentLength)
                {
                    throw new PathTooLongException();
                }
                // Names made only of dots, such as . or .., fail because removing the dots leaves
                // nothing.
                if (resourceName.IndexOfAny(Path.GetInvalidFileNameChars()) > -1 || resourceName.Replace(".", "").Length <= 0)
                {
                    throw new InvalidResourceNameException(resourceName + " contains invalid characters");
                }
                path = Path.GetDirectoryName(path);
            }
        }

        private int GetPathLength(string path)
        {
            switch (this.pathLengthEvalType)
            {
                case PathLengthEvalType.Bytes:
                    // UTF-8 counts can exceed char counts: é is one char but two bytes.
                    return Encoding.UTF8.GetBytes(path).Length;
                case PathLengthEvalType.Chars:
                    return path.Length;
                // Any other enum value falls back to counting chars.
                default:
                    return path.Length;
            }
        }

    }
}
