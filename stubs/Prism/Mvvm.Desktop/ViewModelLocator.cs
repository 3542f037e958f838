// Stand-in for Prism 5's Microsoft.Practices.Prism.Mvvm.Desktop: the second assembly name the XAML uses; its ViewModelLocator is the first assembly's.
using System.Runtime.CompilerServices;

[assembly: TypeForwardedTo(typeof(Microsoft.Practices.Prism.Mvvm.ViewModelLocator))]
