// Stand-in for Revit's API (not Revit): the application and its events, the UI side (commands,
// ribbon tabs, panels and buttons), Autodesk.Windows' ribbon, the two WPF image types the ribbon
// takes, the exceptions and attributes. Written from the add-in's calls, plus the few members
// (marked "host") that a host program uses to play Revit's part.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using ArgumentException = Autodesk.Revit.Exceptions.ArgumentException;
using InvalidOperationException = Autodesk.Revit.Exceptions.InvalidOperationException;

namespace Autodesk.Revit.ApplicationServices
{
	/// <summary>
	/// Imitates Revit's application and UI side for a host program. The application makes project
	/// and family documents. UIControlledApplication creates ribbon tabs, panels and push buttons
	/// and mirrors each into Autodesk.Windows' ribbon, where the host reads them back.
	/// </summary>
	public class Application
	{
		int m_familyDocuments;

		public Application() { }

		public Creation.Application Create { get; } = new Creation.Application();
		public double ShortCurveTolerance => 1 / 256.0;
		public string SharedParametersFilename { get; set; } = "";

		// host: a new, empty project document
		public Document NewProjectDocument(string title) => new Document(this, title, false);

		// a family document as the template gives it: its own title, an owner family, one model text type
		public Document NewFamilyDocument(string templateFileName)
		{
			if (string.IsNullOrEmpty(templateFileName) || !File.Exists(templateFileName))
				throw new ArgumentException($"The family template \"{templateFileName}\" does not exist.");
			// The template is only checked to exist and is never read: every family document
			// starts as a Generic Models family titled Family1, Family2 and so on, whereas Revit
			// builds it from the template.
			return new Document(this, "Family" + ++m_familyDocuments, true);
		}

		public DefinitionFile OpenSharedParameterFile() =>
			string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename) ? null : new DefinitionFile(SharedParametersFilename);
	}

	public class ControlledApplication
	{
		internal ControlledApplication(Application application) { m_application = application; }
		internal readonly Application m_application;

		public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;

		// host: Revit has started
		public void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs());
	}
}

namespace Autodesk.Revit.DB.Events
{
	public class ApplicationInitializedEventArgs : EventArgs
	{
		internal ApplicationInitializedEventArgs() { }
	}
}

namespace Autodesk.Revit.Attributes
{
	public enum TransactionMode { Manual, ReadOnly }

	[AttributeUsage(AttributeTargets.Class)]
	public class TransactionAttribute : Attribute
	{
		public TransactionAttribute(TransactionMode mode) { Mode = mode; }
		public TransactionMode Mode { get; }
	}
}

namespace Autodesk.Revit.Exceptions
{
	public class ApplicationException : Exception
	{
		public ApplicationException(string message) : base(message) { }
	}

	public class ArgumentException : ApplicationException
	{
		public ArgumentException(string message) : base(message) { }
	}

	public class InvalidOperationException : ApplicationException
	{
		public InvalidOperationException(string message) : base(message) { }
	}

	public class InternalException : ApplicationException
	{
		public InternalException(string message) : base(message) { }
	}
}

namespace Autodesk.Revit.UI
{
	using System.Windows.Media;
	using Application = Autodesk.Revit.ApplicationServices.Application;
	using ControlledApplication = Autodesk.Revit.ApplicationServices.ControlledApplication;
	using Win = Autodesk.Windows;

	/// <summary>
	/// The values here are 0, 1 and 2 in declared order, unlike Revit, where Failed is -1 and
	/// Cancelled is 1.
	/// </summary>
	public enum Result { Succeeded, Failed, Cancelled }

	public interface IExternalApplication
	{
		Result OnStartup(UIControlledApplication application);
		Result OnShutdown(UIControlledApplication application);
	}

	public interface IExternalCommand
	{
		Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
	}

	public interface IExternalCommandAvailability
	{
		bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
	}

	public class ExternalCommandData
	{
		public ExternalCommandData(UIApplication application) { Application = application; }
		public UIApplication Application { get; }
	}

	public class UIApplication
	{
		public UIApplication(Application application) { Application = application; }
		public Application Application { get; }
		public UIDocument ActiveUIDocument { get; set; }
	}

	public class UIDocument
	{
		public UIDocument(Document document) { Document = document; }
		public Document Document { get; }
	}

	public class UIControlledApplication
	{
		readonly Win.RibbonControl m_ribbon = new Win.RibbonControl();
		readonly Dictionary<string, List<RibbonPanel>> m_panels = new Dictionary<string, List<RibbonPanel>>();

		// host: the session's application, with a fresh ribbon
		public UIControlledApplication(Application application)
		{
			ControlledApplication = new ControlledApplication(application);
			Win.ComponentManager.Ribbon = m_ribbon;
		}

		public ControlledApplication ControlledApplication { get; }

		public void CreateRibbonTab(string tabName)
		{
			if (string.IsNullOrWhiteSpace(tabName) || m_ribbon.Tabs.Any(t => t.Id == tabName))
				throw new ArgumentException($"The tab name \"{tabName}\" is empty or in use.");
			m_ribbon.Tabs.Add(new Win.RibbonTab { Id = tabName, Title = tabName });
			m_panels.Add(tabName, new List<RibbonPanel>());
		}

		public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
		{
			Win.RibbonTab tab = m_ribbon.Tabs.FirstOrDefault(t => t.Id == tabName) ?? throw new ArgumentException($"There is no tab \"{tabName}\".");
			if (string.IsNullOrWhiteSpace(panelName) || m_panels[tabName].Any(p => p.Name == panelName))
				throw new ArgumentException($"The panel name \"{panelName}\" is empty or in use.");
			var source = new Win.RibbonPanelSource { Id = $"CustomCtrl_%{tabName}%{panelName}", Title = panelName };
			tab.Panels.Add(new Win.RibbonPanel { Source = source });
			var panel = new RibbonPanel(panelName, source);
			m_panels[tabName].Add(panel);
			return panel;
		}

		// host: the panels made in the tab
		public List<RibbonPanel> GetRibbonPanels(string tabName) =>
			m_panels.TryGetValue(tabName, out var panels) ? panels.ToList() : throw new ArgumentException($"There is no tab \"{tabName}\".");
	}

	public class RibbonPanel
	{
		readonly Win.RibbonPanelSource m_source;
		readonly List<RibbonItem> m_items = new List<RibbonItem>();

		internal RibbonPanel(string name, Win.RibbonPanelSource source) { Name = name; m_source = source; }

		public string Name { get; }

		public RibbonItem AddItem(RibbonItemData itemData)
		{
			// Only push buttons are accepted here; other item data throws, unlike Revit, which
			// also adds pulldown, split and other buttons.
			var data = itemData as PushButtonData ?? throw new ArgumentException("Only push buttons can be added.");
			if (string.IsNullOrWhiteSpace(data.Name) || m_items.Any(i => i.Name == data.Name))
				throw new ArgumentException($"The button name \"{data.Name}\" is empty or in use.");
			var item = new Win.RibbonItem { Id = $"CustomCtrl_%{m_source.Id}%{data.Name}", Text = data.Text, ShowText = true };
			m_source.Items.Add(item);
			var button = new PushButton(data, item);
			m_items.Add(button);
			return button;
		}

		// host: the items added
		public IList<RibbonItem> GetItems() => m_items.ToList();
	}

	public abstract class RibbonItemData
	{
		internal RibbonItemData(string name, string text) { Name = name; Text = text; }
		public string Name { get; }
		public string Text { get; }
		public string ToolTip { get; set; }
	}

	public class PushButtonData : RibbonItemData
	{
		public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
		{
			AssemblyName = assemblyName; ClassName = className;
		}

		public string AssemblyName { get; }
		public string ClassName { get; }
		public string AvailabilityClassName { get; set; }
		public ImageSource LargeImage { get; set; }
	}

	public abstract class RibbonItem
	{
		// the same button in Autodesk.Windows' ribbon
		internal readonly Win.RibbonItem m_item;
		internal RibbonItem(RibbonItemData data, Win.RibbonItem item) { Name = data.Name; ItemText = data.Text; ToolTip = data.ToolTip; m_item = item; }
		public string Name { get; }
		public string ItemText { get; }
		public string ToolTip { get; }
	}

	public class PushButton : RibbonItem
	{
		internal PushButton(PushButtonData data, Win.RibbonItem item) : base(data, item)
		{
			AssemblyName = data.AssemblyName; ClassName = data.ClassName;
			AvailabilityClassName = data.AvailabilityClassName; LargeImage = data.LargeImage;
		}

		public string AssemblyName { get; }
		public string ClassName { get; }
		public string AvailabilityClassName { get; }
		public ImageSource LargeImage { get; }
	}
}

namespace Autodesk.Windows
{
	public static class ComponentManager
	{
		public static RibbonControl Ribbon { get; internal set; }
	}

	public class RibbonControl
	{
		public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
	}

	public class RibbonTab
	{
		public string Id { get; set; }
		public string Title { get; set; }
		public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
	}

	public class RibbonPanel
	{
		public RibbonPanelSource Source { get; set; }
	}

	public class RibbonPanelSource
	{
		public string Id { get; set; }
		public string Title { get; set; }
		public List<RibbonItem> Items { get; } = new List<RibbonItem>();
	}

	public class RibbonItem
	{
		public string Id { get; set; }
		public string Text { get; set; }
		public bool ShowText { get; set; }
	}
}

// WPF is not on Mono: the two image types a ribbon button takes
namespace System.Windows.Media
{
	public abstract class ImageSource { }
}

namespace System.Windows.Media.Imaging
{
	public class BitmapImage : ImageSource
	{
		// reads the (local) file; a PNG's size is taken from its header
		public BitmapImage(Uri uriSource)
		{
			// Only local files are read, and a size is taken only from a PNG header, leaving 0 for
			// other formats, whereas WPF also loads other URIs and decodes every supported format.
			if (uriSource == null || !uriSource.IsAbsoluteUri || !uriSource.IsFile) throw new NotSupportedException($"Only local files can be read: {uriSource}");
			UriSource = uriSource;
			byte[] data = File.ReadAllBytes(uriSource.LocalPath);
			if (data.Length >= 24 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
			{
				PixelWidth = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
				PixelHeight = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
			}
		}

		public Uri UriSource { get; }
		public int PixelWidth { get; }
		public int PixelHeight { get; }
	}
}
