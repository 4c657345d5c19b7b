using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace QuaneTia.CommonUtils.RegistryUtils
{
    /// <summary>
    /// A category of settings whose members are described by metadata.
    /// </summary>
    public interface ISettingsCategory<T>
    {
    }

    public abstract class SettingsCategory<T> : ISettingsCategory<T>
    {
        private readonly Dictionary<string, object> _metadata = new Dictionary<string, object>();

        /// <summary>
        /// Records the metadata of the setting the expression names.
        /// </summary>
        protected void SetPropertyMetadata<TValue>(Expression<Func<T, TValue>> property, SettingMetadata<TValue> metadata)
        {
            _metadata[((MemberExpression)property.Body).Member.Name] = metadata;
        }
    }

    /// <summary>
    /// Description, unit, default and range of one setting.
    /// </summary>
    public class SettingMetadata<T>
    {
        public SettingMetadata(string description, string unit, T defaultValue = default(T), T minValue = default(T), T maxValue = default(T))
        {
            Description = description;
            Unit = unit;
            DefaultValue = defaultValue;
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public string Description { get; }
        public string Unit { get; }
        public T DefaultValue { get; }
        public T MinValue { get; }
        public T MaxValue { get; }
    }

    /// <summary>
    /// Settings shared by a group (Default) and settings kept per named item under the group's path.
    /// </summary>
    public interface ISettingsGroup<TDefault, TSpecific, TCategory, TBase>
    {
        TDefault Default { get; }

        /// <summary>
        /// The item's settings, never null: an item with no key yet reads its defaults.
        /// </summary>
        TSpecific this[string name] { get; }

        bool HasItem(string name);

        void RemoveItem(string name);
    }

    /// <summary>
    /// Registry-backed settings group: the default settings object, and a specific settings object
    /// built with the item's name as its path.
    /// </summary>
    public class SettingsGroup<TDefaultImpl, TSpecificImpl, TCategoryImpl, TDefault, TSpecific, TBase, TCategory>
        : ISettingsGroup<TDefault, TSpecific, ISettingsCategory<TCategory>, TBase>
        where TDefaultImpl : TDefault
        where TSpecificImpl : TSpecific
        where TCategoryImpl : ISettingsCategory<TCategory>
    {
        private readonly IRegistryAccess _registryAccess;
        private readonly string _path;
        private readonly TDefault _default;

        public SettingsGroup(IRegistryAccess registryAccess, string path)
        {
            _registryAccess = registryAccess;
            _path = path;
            _default = (TDefaultImpl)Activator.CreateInstance(typeof(TDefaultImpl));
        }

        public TDefault Default
        {
            get { return _default; }
        }

        public TSpecific this[string name]
        {
            get { return (TSpecificImpl)Activator.CreateInstance(typeof(TSpecificImpl), name); }
        }

        public bool HasItem(string name)
        {
            return _registryAccess.KeyExists(_registryAccess.CombinePath(_path, name));
        }

        public void RemoveItem(string name)
        {
            _registryAccess.RemoveSubKey(_path, name);
        }
    }
}
