// Stand-in for the Trados Studio SDK (Sdl.Verification.Api), written from the add-in's callers; not the vendor's code.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Sdl.Verification.Api
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GlobalVerifierAttribute : Attribute
    {
        public GlobalVerifierAttribute(string id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
    }

    public interface IGlobalVerifier
    {
        string Name { get; }
        string Description { get; }
        Icon Icon { get; }
        string SettingsId { get; }
        string HelpTopic { get; }
        IList<string> GetSettingsPageExtensionIds();
    }
}
