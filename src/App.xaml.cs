using System.Windows;
namespace PCCleaner;public partial class App:Application{}
