/*
 * Creates named text and table styles in a document's database, returning the existing style's id
 * when the name is already taken. Each call locks the document and works in its own transaction.
 * When creating a text style fails, CreateTextStyle calls itself again with a fallback font: first
 * Arial, then Calibri, then installed font families. After a set number of attempts it gives up
 * and throws.
 */
using System;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;

namespace acad_bimtools
{
    public class StyleManager
    {
        private const string DEFAULT_FONT = "Arial";
        private const string DEFAULT_FONT_2 = "Calibri";

        public StyleManager()
        {
        }

        /// <summary>
        /// attemptNr counts retries and is meant to stay 0 for callers; fontName is only honoured
        /// on the first attempt.
        /// </summary>
        public ObjectId CreateTextStyle(Document doc, string name, double fontSize, string fontName = DEFAULT_FONT, bool isBold = false, bool isItalic = false, double scale = 1.0, int attemptNr = 0)
        {
            ObjectId textStyleId = ObjectId.Null;
            try
            {
                using (doc.LockDocument())
                {
                    using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
                    {
                        TextStyleTable textStyleTable = trans.GetObject(doc.Database.TextStyleTableId, OpenMode.ForWrite) as TextStyleTable;
                        // An existing style wins even if size, font or scale differ; the
                        // transaction is aborted since nothing changed.
                        if (textStyleTable.Has(name))
                        {
                            ObjectId id = textStyleTable[name];
                            trans.Abort();
                            return id;
                        }

                        var record = new TextStyleTableRecord();
                        record.Name = name;

                        record.TextSize = fontSize;
                        record.XScale = scale;

                        FontDescriptor fd;
                        try
                        {
                            // Pitch and family are passed as 0; if the descriptor cannot be built
                            // for the name, Arial is used within the same attempt.
                            fd = new FontDescriptor(fontName, isBold, isItalic, 0, 0);
                        }
                        catch
                        {
                            fd = new FontDescriptor(DEFAULT_FONT, isBold, isItalic, 0, 0);
                        }
                        record.Font = fd;

                        textStyleTable.Add(record);
                        trans.AddNewlyCreatedDBObject(record, true);

                        textStyleId = record.ObjectId;

                        trans.Commit();
                    }
                }
            }
            catch
            {
                //again with work-around
                if (attemptNr == 0)
                {
                    doc.Editor.WriteMessage("Could not create TextStyle " + fontName);
                    // Each retry reports the failing font, then starts over with a new
                    // transaction. Attempt 0 falls back to Arial and attempt 1 to Calibri.
                    return CreateTextStyle(doc, name, fontSize, DEFAULT_FONT, isBold, isItalic, scale, 1);
                }
                else if (attemptNr == 1)
                {
                    doc.Editor.WriteMessage("Could not create TextStyle " + fontName);
                    return CreateTextStyle(doc, name, fontSize, DEFAULT_FONT_2, isBold, isItalic, scale, 2);
                }
                //again with work-around
                else if (attemptNr < 20)
                {
                    string familyName;
                    using (System.Drawing.Text.InstalledFontCollection col = new System.Drawing.Text.InstalledFontCollection())
                    {
                        // Attempts 2 to 19 take installed families by the same index, families[2]
                        // to families[19]; a failure at attempt 20 throws, giving at most 21
                        // tries.
                        familyName = col.Families[attemptNr].Name;
                    }
                    doc.Editor.WriteMessage("Could not create TextStyle " + fontName);
                    return CreateTextStyle(doc, name, fontSize, familyName, isBold, isItalic, scale, attemptNr + 1);
                }
                throw new System.Exception("Could not create TextStyle " + fontName);
            }
            return textStyleId;
        }

        public ObjectId CreateTableStyle(Document doc, string styleName)
        {
            ObjectId stId = ObjectId.Null;

            using (DocumentLock dl = doc.LockDocument())
            {
                using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
                {
                    DBDictionary tsDict = (DBDictionary)trans.GetObject(doc.Database.TableStyleDictionaryId, OpenMode.ForRead);
                    if (tsDict.Contains(styleName))
                    {
                        stId = tsDict.GetAt(styleName);
                    }
                    else
                    {
                        // The new style belongs to the transaction, which closes it at commit.
                        TableStyle ts = new TableStyle();
                        // The margins are in drawing units and are set only when the style is
                        // first created; an existing style keeps its own.
                        ts.HorizontalCellMargin = 50;
                        ts.VerticalCellMargin = 50;

                        // PostTableStyleToDatabase adds the style to the table style dictionary
                        // under styleName and returns its id.
                        stId = ts.PostTableStyleToDatabase(doc.Database, styleName);
                        trans.AddNewlyCreatedDBObject(ts, true);
                    }
                    trans.Commit();
                }
            }
            return stId;
        }
    }
}
