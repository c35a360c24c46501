/*
 * Collects validation messages as a tree in which each collector has a title, its own messages and
 * child collectors; HasError searches every descendant.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolbeVex.MediaProxy.Config.Provisioning
{
    public class ErrorCollector
    {
        public ErrorCollector(string format, params object[] args)
        {
            this.title = string.Format(format, args);
        }

        public void Add(string format, params object[] args)
        {
            this.errors.Add(string.Format(format, args));
        }

        public void AddCollector(ErrorCollector errors)
        {
            this.children.Add(errors);
        }

        public ErrorCollector AddCollector(string title, params object[] args)
        {
            var child = new ErrorCollector(title, args);
            this.children.Add(child);
            return child;
        }

        public bool HasError
        {
            get { return this.errors.Count > 0 || this.children.Any(c => c.HasError); }
        }

        /// <summary>
        /// Own messages come first, then each child's text; children that render empty are dropped,
        /// and an empty string is returned when nothing remains. Example: title Mount A holding
        /// "Name is empty", with a child "Media relay 3 error" holding "Port is not set", gives
        /// Mount A : ( Name is empty, Media relay 3 error : ( Port is not set ) ).
        /// </summary>
        public override string ToString()
        {
            List<string> errors = new List<string>(this.errors);
            errors.AddRange(this.children.Select(c => c.ToString()).Where(c => c != string.Empty));
            if (errors.Count == 0)
                return string.Empty;
            else
                return string.Format("{0} : ( {1} )", this.title, errors.Aggregate((a, b) => string.Format("{0}, {1}", a, b)));
        }

        private readonly string title;
        private readonly List<ErrorCollector> children = new List<ErrorCollector>();
        private readonly List<string> errors = new List<string>();
    }
}
