using System;
using System.Data;
using Xunit;

namespace CommonLib.Tests
{
    /// <summary>
    /// A record with a field of each type that BasicDBClass maps
    /// </summary>
    public class TypedRecord
    {
        [ColumnAttrib("ID")] public int? ID;
        [ColumnAttrib("Name")] public string Name;
        [ColumnAttrib("Amount")] public int? Amount;
        [ColumnAttrib("Active")] public bool? Active;
        [ColumnAttrib("Price")] public decimal? Price;
        [ColumnAttrib("Ratio")] public double Ratio;
        [ColumnAttrib("Created")] public DateTime Created;
    }

    /// <summary>
    /// Every public call of BasicDBClass, as a caller makes it, against SQL Server's stand-in
    /// </summary>
    public class BasicDBClassTests : IClassFixture<SqlServerStubFixture>
    {
        [Fact]
        public void InsertedRecordReadsBackWithItsValuesAndTypes()
        {
            using (BasicDBClass<TypedRecord> Records = new BasicDBClass<TypedRecord>("TypedRecord"))
            {
                Records.exec("CREATE TABLE [TypedRecord] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Name] NVARCHAR(50), [Amount] INT, "
                    + "[Active] BIT, [Price] DECIMAL(18,2), [Ratio] FLOAT, [Created] DATETIME)");
                TypedRecord Record = new TypedRecord { Name = "中文書名", Amount = 42, Active = true, Price = 12.34m, Ratio = 0.25, Created = new DateTime(2024, 5, 6, 7, 8, 9) };
                int ID = 0;

                Assert.True(Records.InsertRecord(Record, ref ID));
                DataTable Table = Records.SelectRecordByID(ID);

                // boxed values are equal only when the column types are the record's too
                Assert.Equal(new object[] { ID, "中文書名", 42, true, 12.34m, 0.25, Record.Created }, Assert.Single(Table.Select()).ItemArray);
            }
        }
    }
}
