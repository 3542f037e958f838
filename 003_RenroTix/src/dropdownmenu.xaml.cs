namespace RenroTix
{
    ///<summary>RenroTix.DropDownMenu
    /// This class provides a button which is associated with a context menu, which is opened with a simple click.
    ///</summary>
    public partial class DropDownMenu {
        /// <summary>
        /// DropDownContextMenu is a dependency property that holds the ContextMenu opened by this button.
        /// </summary>
        public static readonly System.Windows.DependencyProperty DropDownContextMenuProperty = System.Windows.DependencyProperty.RegisterAttached(
                                                                                                name: "DropDownContextMenu",
                                                                                                propertyType: typeof(System.Windows.Controls.ContextMenu),
                                                                                                ownerType: typeof(RenroTix.DropDownMenu)
        );
        /// <summary>
        /// Label is a dependency property that wraps a string label for this control.
        /// </summary>
        public static readonly System.Windows.DependencyProperty LabelProperty = System.Windows.DependencyProperty.RegisterAttached(
                                                                                                name: "Label",
                                                                                                propertyType: typeof(string),
                                                                                                ownerType: typeof(RenroTix.DropDownMenu)
        );

        ///<summary>RotationProperty
        /// This is a dependency property that holds the rotation of an instance of this control.
        ///</summary>
        public static readonly System.Windows.DependencyProperty RotationProperty = System.Windows.DependencyProperty.Register("Rotation", typeof(int), typeof(DropDownMenu), new System.Windows.PropertyMetadata(0));

        public DropDownMenu() {
            InitializeComponent();
        }

        ///<summary>DropDownContextMenu
        /// This property is linked to the DropDownContextMenuProperty dependency property.
        ///</summary>
        public System.Windows.Controls.ContextMenu DropDownContextMenu {
            get {return GetValue(DropDownContextMenuProperty) as System.Windows.Controls.ContextMenu;}
            set {SetValue(DropDownContextMenuProperty, value);}
        }
        ///<summary>Label
        /// This property is linked to the LabelProperty dependency property.
        ///</summary>
        public string Label {
            get {return (string)GetValue(LabelProperty);}
            set {SetValue(LabelProperty, value);}
        }

        ///<summary>Rotation
        /// Property typed to be an integer, stored in the RotationProperty.
        ///</summary>
        public int Rotation {
            get {return (int)GetValue(RotationProperty);}
            set {SetValue(RotationProperty, value);}
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DropDownContextMenu != null)
            {
                DropDownContextMenu.IsEnabled = true;
                DropDownContextMenu.PlacementTarget = this;
                DropDownContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                DropDownContextMenu.IsOpen = true;
            } // END if ()
        } // END void Button_Click()
    } // END class DropDownMenu
} // END namespace RenroTix
