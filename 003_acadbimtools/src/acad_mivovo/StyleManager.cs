/*
 * Creates or reuses named text styles and table styles in a drawing's database. Each call locks
 * the document and runs its own transaction, so callers need no lock of their own. When a name is
 * already defined, both methods return the existing ObjectId and leave that style unchanged. Text
 * style creation retries with fallback fonts when it fails: first Arial, then Calibri, then
 * installed font families, throwing once attempt 20 also fails.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;


namespace acad_mivovo
{
    public class StyleManager
    {
        private const string DEFAULT_FONT = "Arial";
        private const string DEFAULT_FONT_2 = "Calibri";
        public StyleManager()
        {
        }
        public ObjectId CreateTextStyle(Document doc, string name, double fontSize, string fontName = DEFAULT_FONT, bool isBold = false, bool isItalic = false, double scale = 1.0, int attemptNr = 0)
        {
            var textStyleId = ObjectId.Null;
            try
            {
                using (DocumentLock dl = doc.LockDocument())
                {
                    using (Transaction txn = doc.Database.TransactionManager.StartTransaction())
                    {
                        var textStyleTable = txn.GetObject(doc.Database.TextStyleTableId, OpenMode.ForWrite) as TextStyleTable;

                        // An existing style is returned as it is, without applying fontSize, font
                        // or scale to it. The transaction is aborted because nothing changed.
                        if (textStyleTable.Has(name))
                        {
                            var id = textStyleTable[name];
                            txn.Abort();
                            return id;
                        }
                        var textStyleDef = new TextStyleTableRecord();
                        {
                            textStyleDef.Name = name;
                            textStyleDef.TextSize = fontSize;
                            textStyleDef.XScale = scale;
                            FontDescriptor fontDesc = null;
                            // If building the descriptor for fontName throws, Arial is used
                            // instead.
                            try
                            {
                                fontDesc = new FontDescriptor(fontName, isBold, isItalic, 0, 0);
                            }
                            catch
                            {
                                fontDesc = new FontDescriptor(DEFAULT_FONT, isBold, isItalic, 0, 0);
                            }
                            textStyleDef.Font = fontDesc;
                        }
                        textStyleTable.Add(textStyleDef);
                        txn.AddNewlyCreatedDBObject(textStyleDef, true);
                        textStyleId = textStyleDef.ObjectId;
                        txn.Commit();
                    }
                }
            }
            catch
            {
                // Any failure in the lock or transaction retries with the next font. Attempt 0
                // moves to Arial and attempt 1 to Calibri; attempts 2 to 19 use the installed
                // family at that index, e.g. attempt 2 tries fontFamilies[2] and passes 3 on.
                if (attemptNr == 0)
                {
                    doc.Editor.WriteMessage("Could not create TextStyle " + fontName);
                    return CreateTextStyle(doc, name, fontSize, DEFAULT_FONT, isBold, isItalic, scale, 1);
                }
                else if (attemptNr == 1)
                {
                    doc.Editor.WriteMessage("Could not create TextStyle " + fontName);
                    return CreateTextStyle(doc, name, fontSize, DEFAULT_FONT_2, isBold, isItalic, scale, 2);
                }
                else if (attemptNr < 20)
                {
                    string familyName;
                    using (InstalledFontCollection installedFonts = new InstalledFontCollection())
                        familyName = installedFonts.Families[attemptNr].Name;
                    doc.Editor.WriteMessage("Could not create TextStyle " + fontName);
                    return CreateTextStyle(doc, name, fontSize, familyName, isBold, isItalic, scale, attemptNr + 1);
                }
                else
                {
                    // Reached only when attempt 20 fails, so the error then propagates to the
                    // caller.
                    throw new Exception("Could not create TextStyle " + fontName);
                }
            }
            return textStyleId;
        }
        /// <summary>
        /// Returns the table style with this name. When the dictionary lacks it, a new one is
        /// created with 50-unit horizontal and vertical cell margins.
        /// </summary>
        public ObjectId CreateTableStyle(Document doc, string styleName)
        {
            var tsId = ObjectId.Null;
            using (DocumentLock dl = doc.LockDocument())
            {
                using (Transaction txn = doc.Database.TransactionManager.StartTransaction())
                {
                    var tsDict = txn.GetObject(doc.Database.TableStyleDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (tsDict.Contains(styleName))
                    {
                        tsId = tsDict.GetAt(styleName);
                    }
                    else
                    {
                        var ts = new TableStyle();
                        ts.HorizontalCellMargin = 50;
                        ts.VerticalCellMargin = 50;
                        // PostTableStyleToDatabase adds the style to the table style
                        // dictionary under styleName and returns its id; the transaction then
                        // registers it as a new object and closes it at commit.
                        tsId = ts.PostTableStyleToDatabase(doc.Database, styleName);
                        txn.AddNewlyCreatedDBObject(ts, true);

                    }
                    txn.Commit();
                }
            }
            return tsId;
        }
    }
}
