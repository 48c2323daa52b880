// Stand-in for the Trados Studio SDK (Sdl.FileTypeSupport.Framework.IntegrationApi), written from the add-in's callers; not the vendor's code.
using Sdl.FileTypeSupport.Framework.BilingualApi;

namespace Sdl.FileTypeSupport.Framework.IntegrationApi
{
    /// <summary>The conversion of one file; processors added run over every paragraph unit in order.</summary>
    public interface IMultiFileConverter
    {
        void AddBilingualProcessor(IBilingualContentProcessor processor);
    }
}
