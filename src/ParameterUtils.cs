/*
 * Helpers for Revit parameters. One creates a project parameter through a temporary
 * shared-parameter file and binds it to the IOS model group category. Others find a parameter by
 * GUID or name and write string values to it.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using com.apstex.ifctoolbox.ifc;
using com.apstex.step.core;

namespace Schaltschrank
{
	public class ParameterUtils
	{
		/// <summary>
		/// Holds only the IOS model group category, so every binding made here applies to that
		/// category alone.
		/// </summary>
		private Autodesk.Revit.DB.CategorySet m_cats;
		private Autodesk.Revit.ApplicationServices.Application m_app;
		private Autodesk.Revit.UI.UIApplication m_uiApp;

		public ParameterUtils(ImportParameters context)
		{
			m_app = context.App;
			m_uiApp = context.UiApp;
			Autodesk.Revit.DB.Categories categories = context.Doc.Settings.Categories;
			m_cats = new Autodesk.Revit.DB.CategorySet();
			Autodesk.Revit.DB.Category cat = categories[Autodesk.Revit.DB.BuiltInCategory.OST_IOSModelGroups];
			m_cats.Insert(cat);
		}

		/// <summary>
		/// Points SharedParametersFilename at an empty temp file and creates the definition with
		/// the given GUID in a group named TempDefGroup. It then binds the definition to the active
		/// UI document as an instance or type parameter. The finally block restores the user's
		/// shared-parameter path even when an exception is thrown.
		/// </summary>
		public bool createProjectParameter(String name, Guid guid, ForgeTypeId type, bool visible, bool userModifiable, ForgeTypeId group, bool forInstanceParameter)
		{
			bool result = false;

			string defPath = m_app.SharedParametersFilename;

			try
			{
				string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
				File.Create(tempFile).Close();

				m_app.SharedParametersFilename = tempFile;

				ExternalDefinitionCreationOptions option = new ExternalDefinitionCreationOptions(name, type);
				option.GUID = guid;
				option.UserModifiable = userModifiable;
				option.Visible = visible;

				ExternalDefinition def = m_app.OpenSharedParameterFile().Groups.Create("TempDefGroup").Definitions.Create(option) as ExternalDefinition;

				m_app.SharedParametersFilename = defPath;

				File.Delete(tempFile);

				Autodesk.Revit.DB.Binding binding = null;
				if (forInstanceParameter)
				{
					binding = m_app.Create.NewInstanceBinding(m_cats);
				}
				else
				{
					binding = m_app.Create.NewTypeBinding(m_cats);
				}

				result = m_uiApp.ActiveUIDocument.Document.ParameterBindings.Insert(def, binding, group);
			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				m_app.SharedParametersFilename = defPath;
			}

			return result;
		}

		/// <summary>
		/// A GUID match wins. Without a GUID, or when it matches nothing, the first parameter with
		/// that name is used, and null is returned when there is none.
		/// </summary>
		public Autodesk.Revit.DB.Parameter findParameter(Autodesk.Revit.DB.Element elem, String name, Guid? guid = null)
		{
			Autodesk.Revit.DB.Parameter param = null;

			if (guid.HasValue)
			{
				param = elem.get_Parameter(guid.Value);
			}

			if (param == null)
			{
				var parameters = elem.GetParameters(name);
				if (parameters != null && parameters.Count > 0)
				{
					// first apperance
					param = parameters[0];
				}
			}

			return param;
		}

		/// <summary>
		/// Does nothing when no parameter is found. Throws for any non-string storage type instead
		/// of converting the value.
		/// </summary>
		public void setParameterValue(Autodesk.Revit.DB.Element elem, String name, String value, Guid? guid = null)
		{
			Autodesk.Revit.DB.Parameter param = findParameter(elem, name, guid);
			if (param != null)
			{
				if (param.StorageType == Autodesk.Revit.DB.StorageType.String)
				{
					param.Set(value);
				}
				else
				{
					throw new NotImplementedException(param.Definition.Name.ToString() + ". Parameter must be a string");
				}
			}
		}
	}
}
