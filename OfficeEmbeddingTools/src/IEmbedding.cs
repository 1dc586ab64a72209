/*
 * Declares the package operations Embedding exposes under a fixed interface GUID; the
 * isolated-storage evidence method is not part of it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace OfficeEmbeddingTools
{
    [Guid("5968BE38-AFBD-4C16-969F-768A1C36BC95")]
    interface IEmbedding
    {
        void RemoveUnusedFiles(string packagePath, string partPath, List<string> usedVTFxs);
        void EmbedFile(string packagePath, string partPath, string partFileFirstname, string partFileLastName, string sourceFilePath);
        void LogEmbeddedFiles(string documentFilepath);
    }
}
