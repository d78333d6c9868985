/*
 * Contract that starts an asynchronous write of a stream to a relative file path, plus explicit
 * disposal.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;

namespace Normevex.Core.Updates {
    public interface IAsyncWriter {
		Task BeginWrite ( String relative_file_path, Stream stream );
        void Dispose ();
    }
}
