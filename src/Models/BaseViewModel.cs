/*
 * Base for bindable models: OnPropertyChanged raises PropertyChanged with the given name when a
 * handler is subscribed.
 */
using System.ComponentModel;

namespace ComFunctionsLib.Models
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propname)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propname));
        }
    }
}
