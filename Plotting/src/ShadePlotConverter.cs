/*
 * Maps a shade-plot option to a ShadePlotSettings holding an AutoCAD shade plot type and, for the
 * custom mode, the id of a named visual style. Any unmatched or unresolvable case falls back to
 * AsDisplayed, so the result always carries a type. The custom case looks the name up in the
 * working database's visual style dictionary. ShadePlotSettings is a plain holder whose style id
 * stays Null unless that lookup succeeds.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using EplotPlugin_Cad_Core.Interface;
using Exception = System.Exception;
using EplotPlugin_Cad_Core.Enum;

namespace Plotting
{
    public class ShadePlotTypeConverter : IShadePlotTypeConverter
    {
     
        /// <summary>
        /// Returned as object to fit the interface, so callers cast it to ShadePlotSettings;
        /// visualStyleName is read only for Custom.
        /// </summary>
        public object Convert(Enum_Type_ShadePlotType type, string visualStyleName = "")
        {
            ShadePlotSettings result = new ShadePlotSettings();
            // Default for any path the switch does not override.
            result.SetShadePlotType(PlotSettingsShadePlotType.AsDisplayed);

            switch (type)
            {
                case Enum_Type_ShadePlotType.AsDisplayed:
                    result.SetShadePlotType(PlotSettingsShadePlotType.AsDisplayed);
                    break;
                case Enum_Type_ShadePlotType.Wireframe:
                    result.SetShadePlotType(PlotSettingsShadePlotType.Wireframe);
                    break;
                case Enum_Type_ShadePlotType.Hide:
                    result.SetShadePlotType(PlotSettingsShadePlotType.Hidden);
                    break;
                case Enum_Type_ShadePlotType.Rendered:
                    result.SetShadePlotType(PlotSettingsShadePlotType.Rendered);
                    break;
                case Enum_Type_ShadePlotType.Custom:
                    // For a custom mode, visualStyleName names a visual style in the
                    // working database.
                    ObjectId vsId = GetVisualStyleId(visualStyleName);
                    // An empty or unknown name yields Null, and the type falls back to AsDisplayed
                    // instead of VisualStyle.
                    if (vsId == ObjectId.Null)
                    {
                        result.SetShadePlotType(PlotSettingsShadePlotType.AsDisplayed);
                    }
                    else
                    {
                        result.SetShadePlotType(PlotSettingsShadePlotType.VisualStyle);
                        result.SetStyleId(vsId);
                    }
                    break;
                default:
                    result.SetShadePlotType(PlotSettingsShadePlotType.AsDisplayed);
                    break;


            }
            return result;

        }
        private ObjectId GetVisualStyleId(string visualStyleName)
        {
            // Null or empty names return Null without opening a transaction.
            if (string.IsNullOrEmpty(visualStyleName))
            {
                return ObjectId.Null;
            }
            // The lookup uses the working database, not a document passed in, so that database
            // must be the one being plotted.
            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                DBDictionary styles = (DBDictionary)trans.GetObject(db.VisualStyleDictionaryId, OpenMode.ForRead);
                if (styles.Contains(visualStyleName))
                {
                    // Returning here leaves the using before Commit, so the transaction is
                    // disposed uncommitted; it only read the dictionary.
                    return styles.GetAt(visualStyleName);
                }
                trans.Commit();
            }
            return ObjectId.Null;
        }

    }
    public class ShadePlotSettings
    {
        PlotSettingsShadePlotType shadePlotType;

        public PlotSettingsShadePlotType GetShadePlotType()
        {
            return shadePlotType;
        }

        public void SetShadePlotType(PlotSettingsShadePlotType value)
        {
            shadePlotType = value;
        }

        public ObjectId GetStyleId()
        {
            return visualStyle;
        }

        public void SetStyleId(ObjectId value)
        {
            visualStyle = value;
        }

        /// <summary>
        /// Null until SetStyleId is called, which Convert does only for a resolved visual style.
        /// </summary>
        ObjectId visualStyle = ObjectId.Null;
    }
}
