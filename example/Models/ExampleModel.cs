using System.Collections.ObjectModel;
using System.ComponentModel;

namespace WebBinding.Example
{
    /// <summary>
    /// Represents the object that every page of the example binds: a text and a list of items.
    /// </summary>
    public class ExampleModel : INotifyPropertyChanged
    {
        private string _text;

        /// <summary>
        /// The one instance, bound by every page.
        /// </summary>
        public static readonly ExampleModel Instance = new ExampleModel();

        /// <summary>
        /// Initializes a new instance of the <see cref="ExampleModel"/> class.
        /// </summary>
        public ExampleModel()
        {
            _text = "Hello";
            Items = new ObservableCollection<ExampleItem>();
        }

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        [WebBound(ClientPropertyName = "text")]
        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                PropertyChanged(this, new PropertyChangedEventArgs("Text"));
            }
        }

        /// <summary>
        /// Gets the items.
        /// </summary>
        [WebBound(ClientPropertyName = "items")]
        public ObservableCollection<ExampleItem> Items { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }

    /// <summary>
    /// Represents an item of the example's list.
    /// </summary>
    public class ExampleItem : INotifyPropertyChanged
    {
        private string _name;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [WebBound(ClientPropertyName = "name")]
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                PropertyChanged(this, new PropertyChangedEventArgs("Name"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
