using System.Collections.Generic;

namespace TorneTor.Model
{
    /// <summary>
    /// Base class that records the names of the properties set through SetValue, so that an
    /// update can write only those columns. Switching IsTrackingChanges on starts a fresh record,
    /// so an entry loaded or stored and then tracked lists only the properties set afterwards.
    /// </summary>
    public abstract class PropertyChangeTracker
    {
        private readonly List<string> changedProperties = new List<string>();
        private bool isTrackingChanges;

        public bool IsTrackingChanges
        {
            get => isTrackingChanges;
            set
            {
                if (value && !isTrackingChanges)
                {
                    changedProperties.Clear();
                }
                isTrackingChanges = value;
            }
        }

        /// <summary>
        /// Names of the changed properties, each once, in the order they were first set.
        /// </summary>
        public IEnumerable<string> ChangedProperties => changedProperties;

        protected void SetValue<T>(string propertyName, ref T field, T value)
        {
            field = value;
            if (!changedProperties.Contains(propertyName))
            {
                changedProperties.Add(propertyName);
            }
        }

        public bool HasChanges()
        {
            return changedProperties.Count > 0;
        }

        public bool HasChangedValue(string propertyName)
        {
            return changedProperties.Contains(propertyName);
        }

        public void ResetChanges()
        {
            changedProperties.Clear();
        }
    }
}
