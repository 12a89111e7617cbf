using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WpfPlotUI.AdvantageUI
{
	/// <summary>
	/// Loads the XAML art embedded in the library and recolours its named shapes.
	/// </summary>
	public static class ResourceManager
	{
		/// <summary>
		/// Puts every XAML resource embedded under <paramref name="folder"/> into <paramref name="resources"/>,
		/// keyed by its manifest name (e.g. WpfPlotUI.Resources.led_status.xaml).
		/// </summary>
		public static void LoadFromLibrary(Assembly assembly, string folder, ResourceDictionary resources)
		{
			string prefix = assembly.GetName().Name + "." + folder + ".";
			foreach (string name in assembly.GetManifestResourceNames())
			{
				if (!name.StartsWith(prefix) || !name.EndsWith(".xaml"))
					continue;
				using (Stream stream = assembly.GetManifestResourceStream(name))
				{
					object item = XamlReader.Load(stream);
					FrameworkElement visual = VisualOf(item);
					if (visual != null && NameScope.GetNameScope(visual) == null)
					{
						// a brush's visual has no name scope of its own: give it one so FindName reaches its shapes
						var scope = new NameScope();
						RegisterNames(visual, scope);
						NameScope.SetNameScope(visual, scope);
					}
					resources[name] = item;
				}
			}
		}

		/// <summary>
		/// Sets the fill of the shape named <paramref name="shapeName"/> inside the resource's visual.
		/// </summary>
		public static void SetShapeFill(Func<object> resource, string shapeName, Brush fill)
		{
			FrameworkElement visual = VisualOf(resource());
			if (visual == null)
				return;
			Shape shape = visual.FindName(shapeName) as Shape;
			if (shape != null)
				shape.Fill = fill;
		}

		private static FrameworkElement VisualOf(object resource)
		{
			VisualBrush brush = resource as VisualBrush;
			return (brush != null ? brush.Visual : resource) as FrameworkElement;
		}

		private static void RegisterNames(DependencyObject element, NameScope scope)
		{
			FrameworkElement e = element as FrameworkElement;
			if (e != null && !string.IsNullOrEmpty(e.Name))
				scope.RegisterName(e.Name, e);
			foreach (object child in LogicalTreeHelper.GetChildren(element))
				if (child is DependencyObject)
					RegisterNames((DependencyObject)child, scope);
		}
	}
}
