// Stand-in for the Trados Studio SDK (Sdl.Core.Settings), written from the add-in's callers; not the vendor's code.
using System;
using System.Collections.Generic;

namespace Sdl.Core.Settings
{
    /// <summary>A named value inside a settings group; reads and writes go to the group.</summary>
    public class Setting<T>
    {
        private readonly SettingsGroup _group;
        private readonly string _id;
        private readonly T _defaultValue;
        private readonly bool _hasDefault;

        internal Setting(SettingsGroup group, string id, T defaultValue, bool hasDefault)
        {
            _group = group;
            _id = id;
            _defaultValue = defaultValue;
            _hasDefault = hasDefault;
        }

        public T Value
        {
            get { return _group.ReadValue(_id, _defaultValue, _hasDefault); }
            set { _group.WriteValue(_id, value); }
        }
    }

    public interface ISettingsGroup
    {
        Setting<T> GetSetting<T>(string id);
        Setting<T> GetSetting<T>(string id, T defaultValue);
    }

    public interface ISettingsBundle
    {
        T GetSettingsGroup<T>() where T : ISettingsGroup, new();
    }

    /// <summary>
    /// A group of settings kept in a dictionary. Defaults registered by CollectSettings apply to
    /// reads without a default of their own.
    /// </summary>
    public class SettingsGroup : ISettingsGroup
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly Dictionary<string, object> _defaults = new Dictionary<string, object>(StringComparer.Ordinal);
        private bool _collected;
        private bool _collecting;

        public SettingsGroup()
        {
        }

        public Setting<T> GetSetting<T>(string id)
        {
            return new Setting<T>(this, id, default(T), false);
        }

        public Setting<T> GetSetting<T>(string id, T defaultValue)
        {
            if (_collecting)
            {
                _defaults[id] = defaultValue;
            }

            return new Setting<T>(this, id, defaultValue, true);
        }

        protected virtual void CollectSettings(ISettingsGroup settingsGroup, List<string> keys)
        {
        }

        internal T ReadValue<T>(string id, T defaultValue, bool hasDefault)
        {
            EnsureDefaults();
            object value;
            if (_values.TryGetValue(id, out value) || (!hasDefault && _defaults.TryGetValue(id, out value)))
            {
                if (value is T typed)
                {
                    return typed;
                }

                try
                {
                    return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return defaultValue;
                }
            }

            return defaultValue;
        }

        internal void WriteValue<T>(string id, T value)
        {
            _values[id] = value;
        }

        /// <summary>The values set on this group, by setting id (the project's settings file keeps them).</summary>
        internal Dictionary<string, object> Values => _values;

        private void EnsureDefaults()
        {
            if (_collected)
            {
                return;
            }

            _collected = true;
            _collecting = true;
            try
            {
                CollectSettings(this, new List<string>());
            }
            finally
            {
                _collecting = false;
            }
        }
    }

    /// <summary>Settings groups by type; one instance of each group for the bundle's life.</summary>
    public class SettingsBundle : ISettingsBundle
    {
        private readonly Dictionary<Type, ISettingsGroup> _groups = new Dictionary<Type, ISettingsGroup>();

        /// <summary>Values read from the project's settings file, by group type name and setting id; a group takes its own when it is made.</summary>
        internal Dictionary<string, Dictionary<string, string>> Stored { get; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        internal IEnumerable<KeyValuePair<Type, ISettingsGroup>> Groups => _groups;

        public T GetSettingsGroup<T>() where T : ISettingsGroup, new()
        {
            return (T)GetSettingsGroup(typeof(T));
        }

        public ISettingsGroup GetSettingsGroup(Type groupType)
        {
            ISettingsGroup group;
            if (!_groups.TryGetValue(groupType, out group))
            {
                group = (ISettingsGroup)Activator.CreateInstance(groupType);
                _groups[groupType] = group;
                Dictionary<string, string> stored;
                if (group is SettingsGroup settingsGroup && Stored.TryGetValue(groupType.FullName, out stored))
                {
                    foreach (var pair in stored)
                    {
                        settingsGroup.Values[pair.Key] = pair.Value;
                    }
                }
            }

            return group;
        }
    }

    /// <summary>A page of settings shown by the host; DataSource is the settings bundle.</summary>
    public abstract class AbstractSettingsPage : IDisposable
    {
        public object DataSource { get; set; }

        public abstract object GetControl();

        public virtual void OnActivate()
        {
        }

        public virtual bool ValidateInput()
        {
            return true;
        }

        public virtual void Save()
        {
        }

        public virtual void ResetToDefaults()
        {
        }

        public abstract void Dispose();
    }
}
