// Stand-in for the Trados Studio host runtime (Verify), written from the add-in's callers; not the vendor's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Sdl.FileTypeSupport.Framework.BilingualApi;
using Sdl.FileTypeSupport.Framework.NativeApi;
using Sdl.Verification.Api;

namespace Sdl.StandIn
{
    /// <summary>Runs every [GlobalVerifier] of the add-in over a document and collects their messages.</summary>
    public class VerifierRunner
    {
        private readonly List<Type> _types;

        public VerifierRunner(IEnumerable<Type> addInTypes)
        {
            _types = addInTypes.ToList();
        }

        public IEnumerable<Type> Verifiers => _types.Where(t => !t.IsAbstract
                                                               && t.IsDefined(typeof(GlobalVerifierAttribute), false)
                                                               && typeof(IBilingualContentHandler).IsAssignableFrom(t));

        public List<TaskMessage> Run(BilingualDocument document, Action<string> log = null)
        {
            var messages = new MessageCollector(log) { FilePath = document.FilePath };
            // Every non-abstract [GlobalVerifier] handler type runs here as a new instance, and no
            // verification settings are consulted. Studio runs only the verifiers that are enabled
            // in the project's verification settings.
            foreach (var type in Verifiers)
            {
                var verifier = (IBilingualContentHandler)Activator.CreateInstance(type);
                if (verifier is AbstractBilingualContentHandler handler)
                {
                    handler.ItemFactory = document.ItemFactory;
                    handler.MessageReporter = messages;
                }

                try
                {
                    ContentRun.Run(verifier, document);
                }
                catch (Exception ex)
                {
                    messages.Add(type.Name, ErrorLevel.Error, "Verifier failed: " + ex.Message, null);
                }
            }

            return messages.Messages;
        }
    }
}
