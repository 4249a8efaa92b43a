/*
 * Models the algorithm parameters of an array configuration and carries them to and from XML.
 * TACAlgorithmSetting.FromXml hands each <Parameter> child to TACAlgorithmParameter.FromXml. That
 * method picks the class from the Type attribute: list gives a ListParameter with its <Option>
 * children, while category, single-category and container give a CategoryParameter that parses its
 * nested <Parameter> elements the same way. ToXml writes the same shape back, with each subclass
 * adding its options or nested parameters after the shared attributes. IsDefault passes through
 * categories, and Clone is an XML round trip, so the copy is built from new parameter objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace TACLibrary.Config
{
    public interface IAlgorithmParameter
    {
        string Name { get; }
        string Description { get; }
        bool Required { get; }
        string Default { get; }
        /// <summary>none, file, string, real, int, bool, list, single-category, category or container.</summary>
        string Type { get; }
        string Min { get; }
        string Max { get; }
        string AlgorithmString { get; }
    }

    /// <summary>An algorithm parameter of an array configuration (element &lt;Parameter&gt;, one attribute per property).</summary>
    public class TACAlgorithmParameter : IAlgorithmParameter
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Category { get; set; }
        public bool Editable { get; set; }
        public bool Required { get; set; }
        public string Description { get; set; }
        public string Default { get; set; }
        /// <summary>The value chosen by the user; null or empty means the default.</summary>
        public string CurrentValue { get; set; }
        public string Min { get; set; }
        public string Max { get; set; }
        public string AlgorithmString { get; set; }

        /// <summary>True when CurrentValue is empty or equals Default (ignoring case, or as the same number).</summary>
        public virtual bool IsDefault()
        {
            // An empty CurrentValue counts as default whatever Default holds, and the text compare
            // ignores case, so "True" matches "true".
            if (string.IsNullOrEmpty(CurrentValue) || string.Equals(CurrentValue, Default, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // The numeric fallback makes "1.0" against "1" default when both parse to 1; when
            // CurrentValue yields no number, HasValue is false and the result is false.
            double? current = Utils.ParseDouble_EN(CurrentValue);
            return current.HasValue && current == Utils.ParseDouble_EN(Default);
        }

        internal static TACAlgorithmParameter FromXml(XElement e)
        {
            // The Type is lowercased only to choose the class, so "List" still gives a
            // ListParameter; p.Type below keeps the original casing, and a missing Type gives a
            // plain parameter.
            string type = ((string)e.Attribute("Type") ?? "").ToLowerInvariant();
            TACAlgorithmParameter p;
            if (type == "list")
            {
                p = new ListParameter
                {
                    Options = e.Elements("Option").Select(o => new NameValuePair((string)o.Attribute("Name"), (string)o.Attribute("Value"))).ToList()
                };
            }
            else if (type == "category" || type == "single-category" || type == "container")
            {
                // Nested parameters go through this same method, so categories can hold further
                // categories to any depth.
                p = new CategoryParameter
                {
                    Separator = (string)e.Attribute("Separator"),
                    Parameters = e.Elements("Parameter").Select(FromXml).ToList()
                };
            }
            else
            {
                p = new TACAlgorithmParameter();
            }
            // The shared attributes are filled after the class is chosen, so every kind gets them;
            // an absent attribute leaves its property null.
            Func<string, string> a = name => (string)e.Attribute(name);
            p.Key = a("Key");
            p.Name = a("Name");
            p.Type = a("Type");
            p.Category = a("Category");
            p.Description = a("Description");
            p.Default = a("Default");
            p.CurrentValue = a("CurrentValue");
            p.Min = a("Min");
            p.Max = a("Max");
            p.AlgorithmString = a("AlgorithmString");
            // A missing Editable means true and a missing Required means false; a value that is
            // not a valid XML boolean makes the cast throw FormatException.
            p.Editable = (bool?)e.Attribute("Editable") ?? true;
            p.Required = (bool?)e.Attribute("Required") ?? false;
            return p;
        }

        internal virtual XElement ToXml()
        {
            // A null value gives a null attribute, which XElement skips, so unset properties are
            // left out and read back as null; Editable and Required are always written.
            Func<string, string, XAttribute> a = (name, value) => value == null ? null : new XAttribute(name, value);
            return new XElement("Parameter",
                a("Key", Key), a("Name", Name), a("Type", Type), a("Category", Category), a("Description", Description),
                a("Default", Default), a("CurrentValue", CurrentValue), a("Min", Min), a("Max", Max),
                a("AlgorithmString", AlgorithmString),
                new XAttribute("Editable", Editable), new XAttribute("Required", Required));
        }
    }

    /// <summary>A parameter of type list: one of its options.</summary>
    public class ListParameter : TACAlgorithmParameter
    {
        public List<NameValuePair> Options { get; set; } = new List<NameValuePair>();

        internal override XElement ToXml()
        {
            XElement e = base.ToXml();
            e.Add(Options.Select(o => new XElement("Option", new XAttribute("Name", o.Name), new XAttribute("Value", o.Value))));
            return e;
        }
    }

    /// <summary>A parameter of type category, single-category or container: a group of parameters.</summary>
    public class CategoryParameter : TACAlgorithmParameter
    {
        public string Separator { get; set; }
        public List<TACAlgorithmParameter> Parameters { get; set; } = new List<TACAlgorithmParameter>();

        public override bool IsDefault()
        {
            // A category is default only when its own value and every nested parameter are
            // default, checked recursively through sub-categories.
            return base.IsDefault() && Parameters.All(p => p.IsDefault());
        }

        internal override XElement ToXml()
        {
            XElement e = base.ToXml();
            // Separator is written only when set, matching FromXml, which reads an absent one as
            // null.
            if (Separator != null) { e.Add(new XAttribute("Separator", Separator)); }
            e.Add(Parameters.Select(p => p.ToXml()));
            return e;
        }
    }

    public class NameValuePair
    {
        public string Name { get; private set; }
        public string Value { get; private set; }

        public NameValuePair(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>The algorithm parameters of an array configuration, keyed by <see cref="TACAlgorithmParameter.Key"/>.</summary>
    public class TACAlgorithmSetting
    {
        public Dictionary<string, TACAlgorithmParameter> Parameters { get; private set; } = new Dictionary<string, TACAlgorithmParameter>();

        /// <summary>True when no parameter (nor any within a category) has a current value other than its default.</summary>
        public bool IsDefault()
        {
            return Parameters.Values.All(p => p.IsDefault());
        }

        public TACAlgorithmSetting Clone()
        {
            // Clone serializes and parses back, so changes to the copy's parameters do not reach
            // this setting.
            return FromXml(ToXml());
        }

        internal static TACAlgorithmSetting FromXml(XElement e)
        {
            var setting = new TACAlgorithmSetting();
            foreach (XElement p in e.Elements("Parameter"))
            {
                TACAlgorithmParameter parameter = TACAlgorithmParameter.FromXml(p);
                // Add throws when two parameters share a Key, or when a <Parameter> has no Key
                // attribute and the key is null.
                setting.Parameters.Add(parameter.Key, parameter);
            }
            return setting;
        }

        internal XElement ToXml()
        {
            return new XElement("AlgorithmSettings", Parameters.Values.Select(p => p.ToXml()));
        }
    }

    public class AlgorithmConfig
    {
        public List<IAlgorithmParameter> Parameters { get; private set; }

        public AlgorithmConfig(IEnumerable<IAlgorithmParameter> parameters)
        {
            // ToList copies the sequence, so later changes to the source collection do not show
            // here.
            Parameters = parameters.ToList();
        }
    }
}
