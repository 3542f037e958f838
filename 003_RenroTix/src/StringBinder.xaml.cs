namespace RenroTix {
    ///<summary>RenroTix.StringBinder
    /// This class binds a string data item to a variable tied to the ValueProperty.
    ///</summary>
    public partial class StringBinder {
        /// <summary>
        /// ValueProperty is a dependency property that holds the string Value; a change calls Retry.
        /// </summary>
        public static readonly System.Windows.DependencyProperty ValueProperty = System.Windows.DependencyProperty.Register(
                                                                                    name: "Value",
                                                                                    propertyType: typeof(string),
                                                                                    ownerType: typeof(RenroTix.StringBinder),
                                                                                    typeMetadata: new System.Windows.PropertyMetadata(
                                                                                    defaultValue: null,
                                                                                    propertyChangedCallback: OnPropertyChanged
                                                                                    )
        );
        public static void OnPropertyChanged (object sender, System.Windows.DependencyPropertyChangedEventArgs args) {
            RenroTix.StringBinder binder = sender as StringBinder;
            if (binder != null)
                binder.Retry();
        }
        ///<summary>Changed
        /// Handler called with the current Value.
        ///</summary>
        public DataChangeHandler Changed {get;set;}

        ///<summary>RenroTix.StringBinder.StringBinder
        ///Constructor for the control.
        ///</summary>
        public StringBinder () {
            InitializeComponent();
        }

        ///<summary>RenroTix.StringBinder.Value
        /// Property typed to be a string, stored in the ValueProperty.
        ///</summary>
        public string Value {
            get { return (string) GetValue(ValueProperty);}
            set {SetValue(ValueProperty, value);}
        }

        public void Retry () {
            if (Changed != null)
                Changed(this.Value);
        }
    } // END class StringBinder
} // END namespace RenroTix
