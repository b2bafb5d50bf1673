/*
 * Stores and reads single typed values on database objects, each value kept in an Xrecord stored
 * under a name in the object's extension dictionary. One lazily created instance is shared by all
 * callers. Both methods work inside the caller's transaction, which must stay open. WriteData
 * creates the dictionary and the record when they are missing, and otherwise replaces the record's
 * data.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace acad_bimtools.Common
{
    public class UserDataManager
    {
        /// <summary>
        /// With its default mode, Lazy creates the instance only once, in a thread-safe way, the
        /// first time Instance is read.
        /// </summary>
        private static readonly Lazy<UserDataManager> lazy =
            new Lazy<UserDataManager>(() => new UserDataManager());

        public static UserDataManager Instance => lazy.Value;

        private UserDataManager()
        {

        }

        public void WriteData(Transaction tx, string name, ObjectId entId, DxfCode dxfCode, object value)
        {
            using (DBObject ent = tx.GetObject(entId, OpenMode.ForRead))
            {
                // The object was opened for read, so it is upgraded only long enough to create the
                // dictionary.
                if (ent.ExtensionDictionary == ObjectId.Null)
                {
                    ent.UpgradeOpen();
                    ent.CreateExtensionDictionary();
                    ent.DowngradeOpen();
                }

                using (DBDictionary xdictionary = tx.GetObject(ent.ExtensionDictionary, OpenMode.ForRead) as DBDictionary)
                {
                    if (xdictionary.Contains(name))
                    {
                        using (Xrecord xRec = (Xrecord)tx.GetObject(xdictionary.GetAt(name), OpenMode.ForWrite))
                        using (ResultBuffer resb = new ResultBuffer())
                        {
                            xdictionary.UpgradeOpen();
                            // The new buffer holds just this one value, so any earlier values in
                            // the record are dropped.
                            resb.Add(new TypedValue((int)dxfCode, value));
                            xRec.Data = resb;
                        }
                    }
                    else
                    {
                        using (Xrecord xRec = new Xrecord())
                        using (ResultBuffer resb = new ResultBuffer())
                        {
                            xdictionary.UpgradeOpen();
                            resb.Add(new TypedValue((int)dxfCode, value));
                            xRec.Data = resb;
                            // SetAt makes the dictionary own the record, and
                            // AddNewlyCreatedDBObject lets the transaction commit it.
                            xdictionary.SetAt(name, xRec);
                            tx.AddNewlyCreatedDBObject(xRec, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first value whose type code matches dxfCode. It returns null when there is
        /// no extension dictionary, no record of that name, or no matching value.
        /// </summary>
        public object ReadData(Transaction tx, string name, ObjectId entId, DxfCode dxfCode)
        {
            object result = null;
            using (DBObject ent = tx.GetObject(entId, OpenMode.ForRead))
            {
                if (ent.ExtensionDictionary != ObjectId.Null)
                {
                    using (DBDictionary dict = tx.GetObject(ent.ExtensionDictionary, OpenMode.ForRead) as DBDictionary)
                    {
                        if (dict.Contains(name))
                        {
                            ObjectId value = dict.GetAt(name);
                            using (Xrecord xrecord = tx.GetObject(value, OpenMode.ForRead) as Xrecord)
                            {
                                foreach (var item in xrecord.Data)
                                {
                                    if (item.TypeCode == (short)dxfCode)
                                    {
                                        result = item.Value;
                                        break;
                                    }

                                }
                            }
                        }
                    }
                }
            }

            return result;
        }
    }
}
