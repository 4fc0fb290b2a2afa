/*
 * Maps the line's tables to the BaseData classes and back. Loaders run a SELECT through Query and
 * turn each row into an object with Text, Number and Time, which map SQL NULL to null, 0 and null.
 * Writers pass named (name, value) pairs to Execute or Insert, and Command binds them. Every call
 * opens its own connection, so separate calls share no transaction. GetNodeSettingList refills the
 * area list that GetCarRealList resolves cart areas against, so the same list passes through both,
 * node loading first.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using CentralControl.BaseData;
using Npgsql;

namespace CentralControl.DBDAO
{
    /// <summary>
    /// The database of carts, loads, material requests and the line's configuration (PostgreSQL,
    /// schema in Sql/schema.sql). A string argument of a loader is an extra SQL condition ("" for
    /// none); values always go in as parameters.
    /// </summary>
    public static class DBService
    {
        /// <summary>
        /// Read from the application config on every access under the name CentralControl; if that
        /// entry is missing the indexer yields null and reading ConnectionString from it throws
        /// NullReferenceException.
        /// </summary>
        private static string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["CentralControl"].ConnectionString; }
        }

        /// <summary>
        /// The where text follows "where 1=1 " directly, so a condition must begin with and, or be
        /// empty. id is read with GetInt32 and throws on NULL, while the other int columns pass
        /// through Number and become 0.
        /// </summary>
        public static List<Orderplan> getOrderPlanList(string where)
        {
            return Query("select * from orderplan where 1=1 " + where + " order by id", r => new Orderplan
            {
                id = r.GetInt32(r.GetOrdinal("id")),
                orderId = Text(r, "orderid"),
                orderNo = Text(r, "orderno"),
                timeOrderNo = Text(r, "timeorderno"),
                productCode = Text(r, "productcode"),
                productDesc = Text(r, "productdesc"),
                factoryNo = Text(r, "factoryno"),
                matCode = Text(r, "matcode"),
                matDesc = Text(r, "matdesc"),
                amount = Number(r, "amount"),
                line = Text(r, "line"),
                orderStartDate = Time(r, "orderstartdate"),
                orderEndDate = Time(r, "orderenddate"),
                planType = Number(r, "plantype"),
                PlanOrder = Number(r, "planorder"),
                planState = Number(r, "planstate"),
                planStartTime = Time(r, "planstarttime"),
                upAmount = Number(r, "upamount"),
                downAmount = Number(r, "downamount")
            });
        }

        public static List<MaterialInfo> GetMaterialInfoList(string where)
        {
            // Sorted by material number as text, so "10" comes before "9".
            return Query("select * from materialinfo where 1=1 " + where + " order by materialno",
                r => new MaterialInfo { MaterialNo = Text(r, "materialno"), MaterialNm = Text(r, "materialnm") });
        }

        /// <summary>
        /// The BOM rows, each with the MaterialInfo of its product.
        /// </summary>
        public static List<MaterialBom> GetMaterialBomList()
        {
            // A left join, so a BOM row whose product has no materialinfo row still comes back,
            // with MaterialNm "" instead of null. Each row gets its own MaterialInfo object, even
            // when several rows name the same product.
            return Query("select b.materialno, b.childmaterialno, m.materialnm from materialbom b"
                + " left join materialinfo m on m.materialno = b.materialno order by b.id", r => new MaterialBom
            {
                MaterialNo = Text(r, "materialno"),
                ChildMaterialNo = Text(r, "childmaterialno"),
                ParentMaterialInfo = new MaterialInfo { MaterialNo = Text(r, "materialno"), MaterialNm = Text(r, "materialnm") ?? "" }
            });
        }

        /// <summary>
        /// The nodes with their PLC points and areas; areas is refilled with every line catch area.
        /// </summary>
        public static List<NodeSetting> GetNodeSettingList(string where, List<LineCatchArea> areas)
        {
            // Clearing first leaves the caller's list holding exactly the current areas. Objects
            // built from an earlier fill keep pointing at the old LineCatchArea instances.
            areas.Clear();
            areas.AddRange(Query("select * from linecatcharea order by id", r => new LineCatchArea
            {
                Id = r.GetInt32(r.GetOrdinal("id")),
                AreaNo = Text(r, "areano"),
                AreaType = Number(r, "areatype"),
                LineNo = Text(r, "lineno"),
                MaxNumber = Number(r, "maxnumber"),
                MaterialNo = Text(r, "materialno"),
                MaterialNm = Text(r, "materialnm")
            }));
            // ToDictionary throws if two plcsetting rows share a PlcNo or one has a NULL PlcNo,
            // which stops the whole node load.
            Dictionary<string, PlcSetting> points = Query("select * from plcsetting", r => new PlcSetting
            {
                PlcNo = Text(r, "plcno"),
                PlcAddress = Text(r, "plcaddress"),
                PlcDataType = Number(r, "plcdatatype"),
                PlcValueLength = Number(r, "plcvaluelength")
            }).ToDictionary(p => p.PlcNo);
            // A NULL plcsettingN column arrives as DBNull, not a string, and a name with no
            // matching point misses the lookup; both leave that PlcSetting null.
            Func<object, PlcSetting> point = no => no is string key && points.ContainsKey(key) ? points[key] : null;
            return Query("select * from nodesetting where 1=1 " + where + " order by id", r => new NodeSetting
            {
                // The area is the first in areas whose Id equals linecatchareaid, with NULL read
                // as 0; no match gives a null LineCatchArea.
                Id = r.GetInt32(r.GetOrdinal("id")),
                NodeNo = Text(r, "nodeno"),
                NodeDesc = Text(r, "nodedesc"),
                LocalThriftip = Text(r, "localthriftip"),
                LocalThriftport = Number(r, "localthriftport"),
                LineCatchArea = areas.FirstOrDefault(a => a.Id == Number(r, "linecatchareaid")),
                PlcSetting1 = point(r["plcsetting1"]),
                PlcSetting2 = point(r["plcsetting2"]),
                PlcSetting3 = point(r["plcsetting3"]),
                PlcSetting4 = point(r["plcsetting4"]),
                PlcSetting5 = point(r["plcsetting5"])
            });
        }

        /// <summary>
        /// The carts as last saved, with their areas from areas and their loads.
        /// </summary>
        public static List<CarRealInfo> GetCarRealList(List<LineCatchArea> areas)
        {
            // The three selects run on separate connections, so a write between them can leave a
            // load row whose cart is not in the car list; such a row is attached to no cart.
            List<CarMaterial> materials = Query("select * from carmaterial where isdeleted = false order by id", r => new CarMaterial
            {
                id = r.GetInt32(r.GetOrdinal("id")),
                carNo = Text(r, "carno"),
                materialNo = Text(r, "materialno"),
                materialBarno = Text(r, "materialbarno")
            });
            List<CarProduct> products = Query("select * from carproduct where isdeleted = false order by id", r => new CarProduct
            {
                id = r.GetInt32(r.GetOrdinal("id")),
                carNo = Text(r, "carno"),
                productNo = Text(r, "productno"),
                productNm = Text(r, "productnm"),
                CreateTime = Text(r, "createtime")
            });
            // A NULL optdt or outlocatordt becomes DateTime.MinValue, so these fields are not
            // null, and a NULL locatorid becomes 0.
            List<CarRealInfo> cars = Query("select * from carrealinfo order by id", r => new CarRealInfo
            {
                Id = r.GetInt32(r.GetOrdinal("id")),
                CarNo = Text(r, "carno"),
                LocatorId = Number(r, "locatorid"),
                LocatorNodeId = Number(r, "locatornodeid"),
                CurrNodeId = Number(r, "currnodeid"),
                OptDt = Time(r, "optdt") ?? DateTime.MinValue,
                OutLocatorDt = Time(r, "outlocatordt") ?? DateTime.MinValue,
                Number = Number(r, "number"),
                HadNumber = Number(r, "hadnumber"),
                IsOver = Number(r, "isover"),
                IsOutLocator = Number(r, "isoutlocator"),
                IsProOutLocator = Number(r, "isprooutlocator"),
                LineAreaNo = Text(r, "lineareano"),
                MaterialNo = Text(r, "materialno"),
                MaterialBarNo = Text(r, "materialbarno"),
                OffMaterialId = Number(r, "offmaterialid")
            });
            // Each cart scans the area list and both load lists once, matching loads on exact,
            // case-sensitive carNo.
            foreach (CarRealInfo car in cars)
            {
                car.LocatorArea = areas.FirstOrDefault(a => a.Id == car.LocatorId);
                // LocatorNodeId is compared with area ids, not node ids, so it resolves only when
                // it holds an area id; otherwise ProLocatorArea stays null.
                car.ProLocatorArea = areas.FirstOrDefault(a => a.Id == car.LocatorNodeId);
                // Two carts saved with the same CarNo would both receive the same CarMaterial
                // objects.
                car.LoadingMaterial = materials.Where(m => m.carNo == car.CarNo).ToList();
                car.LoadingProduct = products.Where(p => p.carNo == car.CarNo).ToList();
            }
            return cars;
        }

        /// <summary>
        /// The off-line material requests not deleted, oldest first.
        /// </summary>
        public static List<OffLineMaterialList> getOffLineMaterialLists(string where)
        {
            // isdeleted is compared with the integer 0 here, unlike the boolean flag of
            // carmaterial; an extra condition again starts with and, and id breaks createtime
            // ties.
            return Query("select * from offlinemateriallist where isdeleted = 0 " + where + " order by createtime, id", r => new OffLineMaterialList
            {
                Id = r.GetInt32(r.GetOrdinal("id")),
                MaterialNo = Text(r, "materialno"),
                MaterialDes = Text(r, "materialdes"),
                ProductBarNo = Text(r, "productbarno"),
                CarCode = Text(r, "carcode"),
                Number = Number(r, "number"),
                IsOver = Number(r, "isover"),
                IsDeleted = Number(r, "isdeleted"),
                LeftNoData = Number(r, "leftnodata"),
                RightNoData = Number(r, "rightnodata"),
                CreateTime = Time(r, "createtime") ?? DateTime.MinValue
            });
        }

        /// <summary>
        /// Removes the system log rows older than 30 days.
        /// </summary>
        public static int NightClearOldData()
        {
            // Answers the number of rows deleted. The cutoff is local now minus 30 days, so a run
            // at 02:00 removes rows created before 02:00 thirty days earlier.
            return Execute("delete from systemlog where createtime < @before", ("before", DateTime.Now.AddDays(-30)));
        }

        public static bool SetLocatorMaterial(int locatorid, string materialno, string materialnm)
        {
            // True when the area row exists. Only the database changes; a LineCatchArea already
            // loaded keeps its old material until GetNodeSettingList reloads.
            return Execute("update linecatcharea set materialno = @materialno, materialnm = @materialnm where id = @id",
                ("materialno", materialno), ("materialnm", materialnm), ("id", locatorid)) > 0;
        }

        public static int AddCarRealRecord(CarRealInfo car)
        {
            // Answers the new id but does not store it in car.Id. ModifyRealCarinfoRecord matches
            // on car.Id, so the caller must copy the id back, or an update finds no row and
            // answers false.
            return Insert("insert into carrealinfo (carno, locatorid, locatornodeid, currnodeid, optdt, outlocatordt, number, hadnumber,"
                + " isover, isoutlocator, isprooutlocator, lineareano, materialno, materialbarno, offmaterialid) values (@carno, @locatorid,"
                + " @locatornodeid, @currnodeid, @optdt, @outlocatordt, @number, @hadnumber, @isover, @isoutlocator, @isprooutlocator,"
                + " @lineareano, @materialno, @materialbarno, @offmaterialid)", CarValues(car));
        }

        public static bool ModifyRealCarinfoRecord(CarRealInfo car)
        {
            // Writes every stored column from the object, so stale fields overwrite newer values.
            // Areas and nodes are saved only as ids, so setting LocatorArea without LocatorId is
            // not persisted.
            return Execute("update carrealinfo set carno = @carno, locatorid = @locatorid, locatornodeid = @locatornodeid,"
                + " currnodeid = @currnodeid, optdt = @optdt, outlocatordt = @outlocatordt, number = @number, hadnumber = @hadnumber,"
                + " isover = @isover, isoutlocator = @isoutlocator, isprooutlocator = @isprooutlocator, lineareano = @lineareano,"
                + " materialno = @materialno, materialbarno = @materialbarno, offmaterialid = @offmaterialid where id = @id",
                CarValues(car).Append(("id", car.Id)).ToArray()) > 0;
        }

        /// <summary>
        /// Copies six of the cart's fields into a new carhistory row; times, flags and material are
        /// not kept there.
        /// </summary>
        public static int AddCarHistoryRecord(CarRealInfo car)
        {
            return Insert("insert into carhistory (carno, locatorid, locatornodeid, currnodeid, number, hadnumber)"
                + " values (@carno, @locatorid, @locatornodeid, @currnodeid, @number, @hadnumber)",
                ("carno", car.CarNo), ("locatorid", car.LocatorId), ("locatornodeid", car.LocatorNodeId),
                ("currnodeid", car.CurrNodeId), ("number", car.Number), ("hadnumber", car.HadNumber));
        }

        /// <summary>
        /// Records that a cart passed a node (car may be null).
        /// </summary>
        public static int AddSystemLog(string nodeno, CarRealInfo car)
        {
            // With car null, ?. gives null for both values and Command sends them as SQL NULL, so
            // the row still records the node.
            return Insert("insert into systemlog (nodeno, carno, locatorid) values (@nodeno, @carno, @locatorid)",
                ("nodeno", nodeno), ("carno", car?.CarNo), ("locatorid", car?.LocatorId));
        }

        public static int AddCarMaterial(CarMaterial material)
        {
            // IsDeleted is written as given, so a material created with IsDeleted true is stored
            // but skipped by GetCarRealList.
            return Insert("insert into carmaterial (carno, materialno, materialbarno, isdeleted) values (@carno, @materialno, @materialbarno, @isdeleted)",
                ("carno", material.carNo), ("materialno", material.materialNo), ("materialbarno", material.materialBarno), ("isdeleted", material.IsDeleted));
        }

        public static bool UpdateCarMaterial(CarMaterial material)
        {
            // Matches on material.id and overwrites every column, carNo included, so changing
            // carNo moves the material to another cart.
            return Execute("update carmaterial set carno = @carno, materialno = @materialno, materialbarno = @materialbarno, isdeleted = @isdeleted where id = @id",
                ("carno", material.carNo), ("materialno", material.materialNo), ("materialbarno", material.materialBarno),
                ("isdeleted", material.IsDeleted), ("id", material.id)) > 0;
        }

        public static bool DeleteCarMaterialByCarNo(string carno)
        {
            // Soft-deletes every live material of the cart. False means no live row was found, so
            // a second call answers false.
            return Execute("update carmaterial set isdeleted = true where carno = @carno and isdeleted = false", ("carno", carno)) > 0;
        }

        public static int AddCarProduct(CarProduct product)
        {
            // CreateTime is a string and is bound as it stands; IsDeleted is written as given.
            return Insert("insert into carproduct (carno, productno, productnm, createtime, isdeleted) values (@carno, @productno, @productnm, @createtime, @isdeleted)",
                ("carno", product.carNo), ("productno", product.productNo), ("productnm", product.productNm),
                ("createtime", product.CreateTime), ("isdeleted", product.IsDeleted));
        }

        public static bool DeleteCarProductByCarNo(string carno)
        {
            // The same soft delete as for materials; the products drop out of the next
            // GetCarRealList.
            return Execute("update carproduct set isdeleted = true where carno = @carno and isdeleted = false", ("carno", carno)) > 0;
        }

        public static int AddUpLineScancar(UpLineScanCarList scan)
        {
            return Insert("insert into uplinescancar (carno, materialno, materialbarcode, number, lineno) values (@carno, @materialno, @materialbarcode, @number, @lineno)",
                ("carno", scan.CarNo), ("materialno", scan.MaterialNo), ("materialbarcode", scan.MaterialBarCode),
                ("number", scan.Number), ("lineno", scan.LineNo));
        }

        public static int AddOffLineMaterialList(OffLineMaterialList off)
        {
            // Shares its parameter list with the update through OffLineValues, so both write the
            // same ten columns; a CreateTime of DateTime.MinValue from a NULL read is written back
            // as that value.
            return Insert("insert into offlinemateriallist (materialno, materialdes, productbarno, carcode, number, isover, isdeleted, leftnodata,"
                + " rightnodata, createtime) values (@materialno, @materialdes, @productbarno, @carcode, @number, @isover, @isdeleted,"
                + " @leftnodata, @rightnodata, @createtime)", OffLineValues(off));
        }

        public static bool UpdateOffLineMaterialList(OffLineMaterialList off)
        {
            // False when no row has off.Id. IsDeleted is written too, so setting it to 1 here
            // hides the row from getOffLineMaterialLists.
            return Execute("update offlinemateriallist set materialno = @materialno, materialdes = @materialdes, productbarno = @productbarno,"
                + " carcode = @carcode, number = @number, isover = @isover, isdeleted = @isdeleted, leftnodata = @leftnodata,"
                + " rightnodata = @rightnodata, createtime = @createtime where id = @id",
                OffLineValues(off).Append(("id", off.Id)).ToArray()) > 0;
        }

        /// <summary>
        /// Names must match the @ placeholders in both the insert and the update. Id is left out so
        /// the update can append it for its where clause.
        /// </summary>
        private static (string, object)[] CarValues(CarRealInfo car)
        {
            return new (string, object)[]
            {
                ("carno", car.CarNo), ("locatorid", car.LocatorId), ("locatornodeid", car.LocatorNodeId), ("currnodeid", car.CurrNodeId),
                ("optdt", car.OptDt), ("outlocatordt", car.OutLocatorDt), ("number", car.Number), ("hadnumber", car.HadNumber),
                ("isover", car.IsOver), ("isoutlocator", car.IsOutLocator), ("isprooutlocator", car.IsProOutLocator),
                ("lineareano", car.LineAreaNo), ("materialno", car.MaterialNo), ("materialbarno", car.MaterialBarNo),
                ("offmaterialid", car.OffMaterialId)
            };
        }

        private static (string, object)[] OffLineValues(OffLineMaterialList off)
        {
            return new (string, object)[]
            {
                ("materialno", off.MaterialNo), ("materialdes", off.MaterialDes), ("productbarno", off.ProductBarNo),
                ("carcode", off.CarCode), ("number", off.Number), ("isover", off.IsOver), ("isdeleted", off.IsDeleted),
                ("leftnodata", off.LeftNoData), ("rightnodata", off.RightNoData), ("createtime", off.CreateTime)
            };
        }

        /// <summary>
        /// A null value is replaced by DBNull.Value, which makes the parameter SQL NULL;
        /// AddWithValue infers the database type from the value's .NET type.
        /// </summary>
        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, (string, object)[] values)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            foreach (var (name, value) in values)
            {
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            return command;
        }

        /// <summary>
        /// Reads the whole result into a list before the connection closes; map runs once per row
        /// with the reader on that row.
        /// </summary>
        private static List<T> Query<T>(string sql, Func<NpgsqlDataReader, T> map, params (string, object)[] values)
        {
            List<T> list = new List<T>();
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                using (NpgsqlDataReader reader = Command(connection, sql, values).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(map(reader));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Answers ExecuteNonQuery's count of affected rows, which the bool writers compare with 0.
        /// </summary>
        private static int Execute(string sql, params (string, object)[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                return Command(connection, sql, values).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs an insert and answers the new row's id.
        /// </summary>
        private static int Insert(string sql, params (string, object)[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                // Appends returning id, so sql must be a single insert with no trailing semicolon;
                // the scalar is the inserted row's id, converted to int.
                return Convert.ToInt32(Command(connection, sql + " returning id", values).ExecuteScalar());
            }
        }

        private static string Text(NpgsqlDataReader r, string column)
        {
            // Any column type is turned into text through ToString, so a date column comes back
            // formatted by the current culture.
            object value = r[column];
            return value == DBNull.Value ? null : value.ToString();
        }

        private static int Number(NpgsqlDataReader r, string column)
        {
            object value = r[column];
            // Convert.ToInt32 accepts smallint, bigint or numeric and throws OverflowException
            // beyond int range; a numeric 2.5 rounds to 2.
            return value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        private static DateTime? Time(NpgsqlDataReader r, string column)
        {
            object value = r[column];
            // The cast unboxes, so the column must read as DateTime; any other type throws
            // InvalidCastException.
            return value == DBNull.Value ? (DateTime?)null : (DateTime)value;
        }
    }
}
