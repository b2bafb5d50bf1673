/*
 * Stores and reads one typed value per name on a drawing object, using an Xrecord in that object's
 * extension dictionary. A single lazily created instance serves every caller. Both methods work
 * inside a transaction that the caller supplies and never commit it. WriteData creates the
 * extension dictionary when it is missing and then either overwrites the named Xrecord or adds a
 * new one. ReadData returns the first stored value whose type code matches, or null.
 */
using Autodesk.AutoCAD.DatabaseServices;
using BIMTools.Classes;
using System;
using System.Linq;

namespace acad_bimtools.Common
{
    public class UserDataManager
    {
        /// <summary>
        /// With its default mode, Lazy&lt;T&gt; builds the instance only once, even when several
        /// threads ask for it at the same moment.
        /// </summary>
        private static readonly Lazy<UserDataManager> lazy =
            new Lazy<UserDataManager>(() => new UserDataManager());
        public static UserDataManager Instance { get { return lazy.Value; } }

        private UserDataManager() { }

        public void WriteData(Transaction tx, string name, ObjectId entId, DxfCode dxfCode, object value)
        {
            using (DBObject obj = tx.GetObject(entId, OpenMode.ForRead))
            {
                if (obj.ExtensionDictionary == ObjectId.Null)
                {
                    // The object was opened for read, so it must be upgraded before an extension
                    // dictionary can be added. Downgrading afterwards restores the read-only state
                    // that the rest of the method assumes.
                    obj.UpgradeOpen();

                    obj.CreateExtensionDictionary();

                    obj.DowngradeOpen();
                }

                using (DBDictionary dict = tx.GetObject(obj.ExtensionDictionary, OpenMode.ForRead) as DBDictionary)
                {
                    if (dict.Contains(name))
                    {
                        using (Xrecord xRec = (Xrecord)tx.GetObject(dict.GetAt(name), OpenMode.ForWrite))
                        {
                            using (ResultBuffer values = new ResultBuffer())
                            {
                                dict.UpgradeOpen();
                                values.Add(new TypedValue((int)dxfCode, value));
                                // Assigning Data replaces the whole buffer. Any other values
                                // stored under this name, with other type codes, are dropped, so a
                                // name holds one value at a time.
                                xRec.Data = values;

                                return;
                            }
                        }
                    }

                    using (Xrecord xRec = new Xrecord())
                    {
                        using (ResultBuffer values = new ResultBuffer())
                        {
                            // SetAt needs the dictionary open for write, so the upgrade has to
                            // come before it.
                            dict.UpgradeOpen();
                            values.Add(new TypedValue((int)dxfCode, value));
                            xRec.Data = values;

                            dict.SetAt(name, xRec);
                            //Transaction is now responsible for the newly created DBObject
                            tx.AddNewlyCreatedDBObject(xRec, true);

                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the object has no extension dictionary, has no entry under the name,
        /// or has no value with the requested code. For example, a value written as DxfCode.Text
        /// and read back as DxfCode.Real returns null. The caller casts the result.
        /// </summary>
        public object ReadData(Transaction tx, string name, ObjectId entId, DxfCode dxfCode)
        {
            object data = null;

            using (DBObject obj = tx.GetObject(entId, OpenMode.ForRead))
            {
                if (obj.ExtensionDictionary != ObjectId.Null)
                {
                    using (DBDictionary dict = tx.GetObject(obj.ExtensionDictionary, OpenMode.ForRead) as DBDictionary)
                    {
                        if (dict.Contains(name))
                        {
                            ObjectId id = dict.GetAt(name);
                            using (var rec = tx.GetObject(id, OpenMode.ForRead) as Xrecord)
                            {
                                var list = rec.Data;

                                foreach (TypedValue value in list)
                                {
                                    // TypedValue.TypeCode is a short, so the enum is narrowed to
                                    // Int16 before the comparison.
                                    if (value.TypeCode == (Int16)dxfCode)
                                    {
                                        data = value.Value;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return data;
        }
    }
}
