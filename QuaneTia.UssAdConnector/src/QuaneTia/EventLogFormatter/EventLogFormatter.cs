using System;
using System.Text;

namespace QuaneTia.EventLogFormatter
{
    /// <summary>
    /// Builds the plain text of an event log entry: each section's title, then its "name: value"
    /// and text lines, with a blank line between sections.
    /// </summary>
    public class EventLogFormatter
    {
        private readonly StringBuilder _text = new StringBuilder();

        public EventLogFormatter Section(string title, Action<SubSectionBuilder> content)
        {
            if (_text.Length > 0)
            {
                _text.AppendLine();
            }
            _text.AppendLine(title);
            content(new SubSectionBuilder(_text));
            return this;
        }

        public override string ToString()
        {
            return _text.ToString().TrimEnd();
        }
    }

    public class SubSectionBuilder
    {
        private readonly StringBuilder _text;

        internal SubSectionBuilder(StringBuilder text)
        {
            _text = text;
        }

        public SubSectionBuilder Value(string name, string value)
        {
            _text.AppendLine(name + ": " + value);
            return this;
        }

        public SubSectionBuilder Text(string text)
        {
            _text.AppendLine(text);
            return this;
        }
    }
}
