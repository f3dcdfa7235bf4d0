/*
 * Holds FlashSnake game state in memory as three typed tables: games, levels belonging to a game,
 * and per-cell level data belonging to a level. The constructor builds the tables and links them
 * with two relations. Relations.Add with parent and child columns also creates a unique constraint
 * on the parent key and a foreign key on the child. So a child row must name an existing parent,
 * and deleting a parent cascades to its children under the default delete rule. Each table
 * overrides NewRowFromBuilder and GetRowType, so NewRow and child-row lookups hand back the typed
 * row classes.
 */
using System;
using System.Data;

namespace Pixel.Server.Data
{
    public class FlashSnakeDataSet : DataSet
    {
        private GamesDataTable pGames;
        private LevelsDataTable pLevels;
        private LevelDataDataTable pLevelData;
        /// <summary>
        /// This field is kept so that GamesRow.GetLevelsRows can look up a game's levels; the
        /// level-to-data relation is only reachable by its name.
        /// </summary>
        private DataRelation pGamesLevelsRelation;

        public FlashSnakeDataSet()
        {
            DataSetName = "FlashSnakeDataSet";
            pGames = new GamesDataTable();
            pLevels = new LevelsDataTable();
            pLevelData = new LevelDataDataTable();
            Tables.Add(pGames);
            Tables.Add(pLevels);
            Tables.Add(pLevelData);
            // Adding a Levels row whose FlashID is not in Games throws InvalidConstraintException.
            // Deleting a game also deletes its levels.
            pGamesLevelsRelation = Relations.Add("Games_Levels", pGames.Columns["FlashID"], pLevels.Columns["FlashID"]);
            // Through this cascade, removing a level also removes its LevelData cells.
            Relations.Add("Levels_LevelData", pLevels.Columns["ID"], pLevelData.Columns["LevelID"]);
        }

        public GamesDataTable Games
        {
            get { return pGames; }
        }

        public LevelsDataTable Levels
        {
            get { return pLevels; }
        }

        public LevelDataDataTable LevelData
        {
            get { return pLevelData; }
        }

        /// <summary>
        /// Adds an int key that numbers rows 0, 1, 2 in creation order and makes it the table's
        /// only primary key. A row reusing a taken value is therefore rejected when it is added.
        /// </summary>
        private static void AddKeyColumn(DataTable table, string name)
        {
            DataColumn column = table.Columns.Add(name, typeof(int));
            column.AutoIncrement = true;
            column.AutoIncrementSeed = 0;
            column.AutoIncrementStep = 1;
            table.PrimaryKey = new DataColumn[] { column };
        }

        #region Games

        public class GamesDataTable : TypedTableBase<GamesRow>
        {
            public GamesDataTable()
            {
                TableName = "Games";
                AddKeyColumn(this, "FlashID");
                Columns.Add("PlayerName", typeof(string));
                Columns.Add("Status", typeof(string));
            }

            /// <summary>
            /// FlashID is not passed in: the auto-increment fills it when NewRow runs, so the
            /// returned row carries the new game's id. Status goes through the indexer because
            /// GamesRow has no Status property.
            /// </summary>
            public GamesRow AddGamesRow(string PlayerName, string Status)
            {
                GamesRow row = (GamesRow)NewRow();
                row.PlayerName = PlayerName;
                row["Status"] = Status;
                Rows.Add(row);
                return row;
            }

            /// <summary>
            /// NewRow calls this method, which is why the casts to GamesRow in this table succeed.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new GamesRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(GamesRow);
            }
        }

        public class GamesRow : DataRow
        {
            internal GamesRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int FlashID
            {
                // If the cell holds DBNull, the cast throws InvalidCastException; the same applies
                // to every typed getter below.
                get { return (int)this["FlashID"]; }
                set { this["FlashID"] = value; }
            }

            public string PlayerName
            {
                get { return (string)this["PlayerName"]; }
                set { this["PlayerName"] = value; }
            }

            public LevelsRow[] GetLevelsRows()
            {
                // The child table builds the returned array from its GetRowType, which lets the
                // array be cast to LevelsRow[]. The array is empty for a game with no levels.
                return (LevelsRow[])GetChildRows(((FlashSnakeDataSet)Table.DataSet).pGamesLevelsRelation);
            }
        }

        #endregion

        #region Levels

        public class LevelsDataTable : TypedTableBase<LevelsRow>
        {
            public LevelsDataTable()
            {
                TableName = "Levels";
                AddKeyColumn(this, "ID");
                Columns.Add("FlashID", typeof(int));
                Columns.Add("Status", typeof(string));
            }

            /// <summary>
            /// Returns a detached row whose ID the auto-increment has already set. Its FlashID must
            /// name a game before AddLevelsRow, or the foreign key rejects the row.
            /// </summary>
            public LevelsRow NewLevelsRow()
            {
                return (LevelsRow)NewRow();
            }

            public void AddLevelsRow(LevelsRow row)
            {
                Rows.Add(row);
            }

            public void RemoveLevelsRow(LevelsRow row)
            {
                // Rows.Remove drops the row from the table entirely rather than leaving it marked
                // Deleted, and the cascade removes its cells as well.
                Rows.Remove(row);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new LevelsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(LevelsRow);
            }
        }

        public class LevelsRow : DataRow
        {
            internal LevelsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int ID
            {
                get { return (int)this["ID"]; }
                set { this["ID"] = value; }
            }

            public int FlashID
            {
                get { return (int)this["FlashID"]; }
                set { this["FlashID"] = value; }
            }

            public string Status
            {
                get { return (string)this["Status"]; }
                set { this["Status"] = value; }
            }
        }

        #endregion

        #region LevelData

        /// <summary>
        /// This table has no primary key, so nothing stops two rows from having the same LevelID, X
        /// and Y.
        /// </summary>
        public class LevelDataDataTable : TypedTableBase<LevelDataRow>
        {
            public LevelDataDataTable()
            {
                TableName = "LevelData";
                Columns.Add("LevelID", typeof(int));
                // X and Y are short, so coordinates must fall between -32768 and 32767.
                Columns.Add("X", typeof(short));
                Columns.Add("Y", typeof(short));
                Columns.Add("Data", typeof(short));
            }

            public LevelDataRow NewLevelDataRow()
            {
                return (LevelDataRow)NewRow();
            }

            public void AddLevelDataRow(LevelDataRow row)
            {
                Rows.Add(row);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new LevelDataRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(LevelDataRow);
            }
        }

        public class LevelDataRow : DataRow
        {
            internal LevelDataRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int LevelID
            {
                get { return (int)this["LevelID"]; }
                set { this["LevelID"] = value; }
            }

            public short X
            {
                get { return (short)this["X"]; }
                set { this["X"] = value; }
            }

            public short Y
            {
                get { return (short)this["Y"]; }
                set { this["Y"] = value; }
            }

            public short Data
            {
                get { return (short)this["Data"]; }
                set { this["Data"] = value; }
            }
        }

        #endregion
    }
}
