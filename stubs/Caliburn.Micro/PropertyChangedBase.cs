// A small replacement for the Caliburn.Micro package, which is not available here.
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Caliburn.Micro
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property)
        {
            var name = ((MemberExpression)property.Body).Member.Name;
            // Raised on the calling thread; Caliburn.Micro raises it on the UI thread.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
