/*
 * These tests build a 9x9 SudokuMatrix with 3x3 boxes, fill it either by seeded generation or by
 * typing a puzzle in, and run the solver loop over it. Results are compared as 81-character
 * strings read row by row. Givens marks hidden cells with '.', and Shown shows the player's or
 * solver's digit there. Static engine settings such as VisibleCnt and the OneStep position carry
 * over between calls, so each helper sets what it needs before use.
 */
using System.IO;
using Xunit;

namespace Sudoku.Tests
{
    /// <summary>
    /// Each job driven through SudokuMatrix with the calls MainWindow makes. The engine keeps
    /// sizes and results in statics, so all tests stay in this one class and run one at a time.
    /// </summary>
    public class SudokuMatrixTests
    {
        const string Easy = "530070000600195000098000060800060003400803001700020006060000280000419005000080079";
        const string EasySolved = "534678912672195348198342567859761423426853791713924856961537284287419635345286179";
        const string Hard = "800000000003600000070090200050007000000045700000100030001000068008500010090000400";
        const string HardSolved = "812753649943682175675491283154237896369845721287169534521974368438526917796318452";

        // As the MainWindow constructor sets the matrix up.
        static SudokuMatrix NewSm()
        {
            SudokuMatrix sm = new SudokuMatrix();
            sm.SetHSize(9);
            sm.SetVSize(9);
            sm.SetHighNum(9);
            // Depth is one past the highest digit, 10 here; the save test writes layers 0 through
            // Depth inclusive, which is where its 11 * 81 byte count comes from.
            sm.SetDepth(sm.GetHighNum() + 1);
            sm.SetFHSize(3);
            sm.SetFVSize(3);
            return sm;
        }

        // StartNewGame and MakeNewGame; the restart cap turns a loop that never ends into a failure.
        static void StartNewGame(SudokuMatrix sm)
        {
            sm.RestartMatrix();
            int restarts = 0;
            while (true)
            {
                // Generation is finished once actualY has passed the last row; a nonzero NewMatrix
                // result is treated as a dead end and the whole matrix is started over.
                if (sm.actualY >= SudokuMatrix.vSize) break;
                if (sm.NewMatrix() != 0)
                {
                    sm.RestartMatrix();
                    Assert.True(++restarts < 10000, "generation never finishes");
                }
            }
            sm.NewVisualList();
            sm.matrix[1, 0, 0].s |= TFlags.showErrorFlag;
        }

        // MSolution_Click's loop, returning TestGame's final status.
        static int Solve(SudokuMatrix sm)
        {
            int vi = 0, vj = 0, vx = 0, vy = 0;
            sm.InitSolution(ref sm);
            int errorCnt = 0;
            while (errorCnt < 20)
            {
                // Only passes where RunSolution returns 0 are counted, up to 20, and TestGame is
                // checked after each of them.
                if (SudokuMatrix.RunSolution(ref sm, true) == 0)
                {
                    errorCnt++;
                    int gameStatus = SudokuMatrix.TestGame(sm, ref vi, ref vj, ref vx, ref vy);
                    // Statuses 1 to 3 are clashes (row, column, box, as the last test shows) and
                    // end the loop at once; 4, an empty cell, lets solving go on.
                    if (gameStatus > 0 && gameStatus != 4) return gameStatus;
                }
            }
            return SudokuMatrix.TestGame(sm, ref vi, ref vj, ref vx, ref vy);
        }

        // Input mode (SwitchInputMode, LabPlay_MouseDown per digit, SwitchInputMode again).
        static SudokuMatrix TypeGame(string puzzle)
        {
            SudokuMatrix sm = NewSm();
            // Clears every layer from 0 to Depth, so no digit from a previous game is left under
            // the typed ones.
            sm.ClearMatrix(0, SudokuMatrix.Depth);
            for (byte y = 0; y < 9; y++)
                for (byte x = 0; x < 9; x++)
                {
                    // Cell (x, y) is character y * 9 + x; in Easy, character 0 is '5', so cell (0,
                    // 0) gets 5, while '0' leaves a cell empty.
                    byte n = (byte)(puzzle[y * 9 + x] - '0');
                    if (n == 0) continue;
                    sm.SetSudokuNumber(n, x, y);
                    sm.SetUserNumber(n, x, y);
                    sm.LockArray(n, x, y);
                }
            // Cells are marked visible only after all digits are typed, using a nonzero layer-0
            // value as the sign of a typed digit.
            for (int y = 0; y < 9; y++)
                for (int x = 0; x < 9; x++)
                    if (sm.matrix[0, x, y].v != 0)
                        SudokuMatrix.Include(ref sm.matrix[1, x, y].s, TFlags.VisibleFlag);
            return sm;
        }

        static bool Visible(SudokuMatrix sm, int x, int y)
        {
            return (sm.matrix[1, x, y].s & TFlags.VisibleFlag) != 0;
        }

        // What the grid shows: the given where visible, else the player's (or solver's) digit.
        static string Shown(SudokuMatrix sm)
        {
            char[] c = new char[81];
            for (int y = 0; y < 9; y++)
                for (int x = 0; x < 9; x++)
                    c[y * 9 + x] = (char)('0' + (Visible(sm, x, y) ? sm.GetSudokuNr(x, y) : sm.GetUserNr(x, y)));
            return new string(c);
        }

        static string Givens(SudokuMatrix sm)
        {
            char[] c = new char[81];
            for (int y = 0; y < 9; y++)
                for (int x = 0; x < 9; x++)
                    c[y * 9 + x] = Visible(sm, x, y) ? (char)('0' + sm.GetSudokuNr(x, y)) : '.';
            return new string(c);
        }

        static SudokuMatrix NewGame(uint n, int visibleCnt)
        {
            // VisibleCnt is static, so it must be set before each generation; the level test
            // passes 42 and 27 with the same seed.
            SudokuMatrix.VisibleCnt = visibleCnt;
            SudokuMatrix sm = NewSm();
            // The seed fixes the game: the same seed and VisibleCnt give the same givens, which
            // the SelectGame test depends on.
            sm.rd.SetRand(n);
            StartNewGame(sm);
            return sm;
        }

        [Fact]
        public void NewGame_GivesFullGridWithHiddenCellsThatSolveBack()
        {
            SudokuMatrix sm = NewGame(123, 30);
            string layer0 = "";
            // Digit d sets bit d, so a row, column or box holding 1 to 9 once each gives 0x3FE
            // (bits 1 to 9); a 0 or a repeat leaves a bit unset.
            for (int a = 0; a < 9; a++)
            {
                int row = 0, col = 0, box = 0;
                for (int b = 0; b < 9; b++)
                {
                    layer0 += sm.GetSudokuNr(b, a);
                    row |= 1 << sm.GetSudokuNr(b, a);
                    col |= 1 << sm.GetSudokuNr(a, b);
                    // Box a, cell b: for a = 4, b = 5 this reads x = 1 * 3 + 2 = 5, y = 1 * 3 + 1
                    // = 4, inside the centre box.
                    box |= 1 << sm.GetSudokuNr(a % 3 * 3 + b % 3, a / 3 * 3 + b / 3);
                }
                Assert.Equal(0x3FE, row);
                Assert.Equal(0x3FE, col);
                Assert.Equal(0x3FE, box);
            }
            Assert.Contains('.', Givens(sm));

            // Solving must end without a clash and fill every hidden cell with the layer-0 digit.
            Assert.Equal(0, Solve(sm));
            Assert.Equal(layer0, Shown(sm));

            // Row 0 holds 1..8; 9 is barred from columns 1..8 by the 9s below, so it can only
            // take column 0 once that cell's 1 moves to the free last cell.
            SudokuMatrix grid = NewSm();
            grid.RestartMatrix();
            for (byte x = 0; x < 8; x++)
            {
                grid.SetSudokuNumber((byte)(x + 1), x, 0);
                grid.LockArray(x + 1, x, 0);
            }
            // The 9s at (1,4) and (2,7) bar columns 1 and 2 directly, and those at (4,1) and (7,2)
            // bar columns 3 to 8 through the top-middle and top-right boxes.
            foreach ((byte x, byte y) in new (byte, byte)[] { (1, 4), (2, 7), (4, 1), (7, 2) })
            {
                grid.SetSudokuNumber(9, x, y);
                grid.LockArray(9, x, y);
            }
            // actualNr 9 and a fixed seed point this single NewMatrix call at the 9 that the
            // assertions below check.
            grid.actualNr = 9;
            grid.rd.SetRand(1);
            Assert.Equal(0, grid.NewMatrix());
            Assert.Equal(9, grid.GetSudokuNr(0, 0));
            Assert.Equal(1, grid.GetSudokuNr(8, 0));
        }

        [Fact]
        public void Level_KidsShowsMoreGivensThanHard()
        {
            int kids = Givens(NewGame(321, 42)).Replace(".", "").Length;
            int hard = Givens(NewGame(321, 27)).Replace(".", "").Length;
            Assert.True(kids > hard, kids + " givens for Kids, " + hard + " for Hard");
        }

        [Fact]
        public void SelectGame_OnAPlayedMatrixGivesTheSameGameAsAFreshOne()
        {
            SudokuMatrix sm = NewGame(777, 30);
            Solve(sm);
            // Reseeding and clearing a played matrix must leave nothing of the old game behind, so
            // its givens match a fresh matrix on seed 555.
            sm.rd.SetRand(555);
            sm.ClearMatrix(0, SudokuMatrix.Depth);
            StartNewGame(sm);

            Assert.Equal(555u, sm.rd.GameNumber);
            Assert.Equal(Givens(NewGame(555, 30)), Givens(sm));
        }

        [Fact]
        public void InputGame_TypedPuzzleIsSolved()
        {
            SudokuMatrix sm = TypeGame(Easy);
            Assert.Equal(0, Solve(sm));
            Assert.Equal(EasySolved, Shown(sm));
        }

        [Fact]
        public void NextStep_PlacesOneCorrectDigit()
        {
            SudokuMatrix sm = NewGame(123, 30);
            string before = Shown(sm);

            // OneStepMode is on only for this one RunSolution call, so later solving runs in full.
            sm.OneStepMode = true;
            sm.InitSolution(ref sm);
            SudokuMatrix.RunSolution(ref sm, false);
            sm.OneStepMode = false;

            string after = Shown(sm);
            int changed = 0;
            for (int i = 0; i < 81; i++)
                if (before[i] != after[i]) changed++;
            Assert.Equal(1, changed);
            int x = SudokuMatrix.OneStepX, y = SudokuMatrix.OneStepY;
            Assert.Equal(SudokuMatrix.OneStepVal, sm.GetUserNr(x, y));
            // The placed digit must equal the layer-0 solution digit for that cell.
            Assert.Equal(sm.GetSudokuNr(x, y), sm.GetUserNr(x, y));
        }

        [Fact]
        public void Solution_TrialPlacementFinishesWhatTheRulesCannot()
        {
            SudokuMatrix sm = TypeGame(Hard);
            Assert.Equal(0, Solve(sm));
            Assert.Equal(HardSolved, Shown(sm));
        }

        [Fact]
        public void SaveAndLoad_GiveBackGivensAndUserDigits()
        {
            SudokuMatrix sm = NewGame(2024, 30);
            // Row 4's hidden cells get arbitrary digits x + 1, so that player input is saved as
            // well as the givens.
            for (byte x = 0; x < 9; x++)
                if (!Visible(sm, x, 4))
                    sm.SetUserNumber((byte)(x + 1), x, 4);

            MemoryStream df = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(df);
            // Each cell value is written as one byte, 11 layers of 81 cells; HSize and vSize are
            // both 9, so the y and x bounds being swapped does not change the count.
            for (int z = 0; z <= SudokuMatrix.Depth; z++)
                for (int y = 0; y < SudokuMatrix.HSize; y++)
                    for (int x = 0; x < SudokuMatrix.vSize; x++)
                        writer.Write(sm.matrix[z, y, x].v);
            byte[] bytes = df.ToArray();
            Assert.Equal(11 * 81, bytes.Length);

            SudokuMatrix loaded = NewSm();
            // The target is cleared before loading, so every value read back comes from the
            // stream.
            loaded.ClearMatrix(0, SudokuMatrix.Depth);
            BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
            for (int z = 0; z <= SudokuMatrix.Depth; z++)
                for (int y = 0; y < SudokuMatrix.HSize; y++)
                    for (int x = 0; x < SudokuMatrix.vSize; x++)
                        loaded.matrix[z, y, x].v = reader.ReadByte();

            Assert.Equal(Givens(sm), Givens(loaded));
            Assert.Equal(Shown(sm), Shown(loaded));
        }

        [Fact]
        public void TestGame_ReportsClashesByKindThenEmptyCells()
        {
            // The same out variables are reused for every case, and each assertion reads them
            // right after its own call.
            int ex = 0, ey = 0, x2 = 0, y2 = 0;

            SudokuMatrix line = NewSm();
            line.SetUserNumber(5, 1, 0);
            line.SetUserNumber(5, 4, 0);
            Assert.Equal(1, SudokuMatrix.TestGame(line, ref ex, ref ey, ref x2, ref y2));
            // The later cell of the pair, (4,0), is reported first and the earlier one, (1,0),
            // second; the column case below follows the same order.
            Assert.Equal((4, 0, 1, 0), (ex, ey, x2, y2));

            SudokuMatrix column = NewSm();
            column.SetUserNumber(7, 2, 1);
            column.SetUserNumber(7, 2, 5);
            Assert.Equal(2, SudokuMatrix.TestGame(column, ref ex, ref ey, ref x2, ref y2));
            Assert.Equal((2, 5, 2, 1), (ex, ey, x2, y2));

            SudokuMatrix box = NewSm();
            // (0,0) and (1,1) share no row or column, only the top-left box, so only the box check
            // can catch them.
            box.SetUserNumber(3, 0, 0);
            box.SetUserNumber(3, 1, 1);
            Assert.Equal(3, SudokuMatrix.TestGame(box, ref ex, ref ey, ref x2, ref y2));

            SudokuMatrix empty = TypeGame(EasySolved);
            empty.SetUserNumber(0, 6, 2);
            // Clearing both the digit and the flags makes (6,2) a hidden, empty cell, which
            // TestGame reports as status 4 at that position.
            empty.matrix[1, 6, 2].s = 0;
            Assert.Equal(4, SudokuMatrix.TestGame(empty, ref ex, ref ey, ref x2, ref y2));
            Assert.Equal((6, 2), (ex, ey));

            // A fully typed, correct grid has no clash and no empty cell, so the status is 0.
            Assert.Equal(0, SudokuMatrix.TestGame(TypeGame(EasySolved), ref ex, ref ey, ref x2, ref y2));
        }
    }
}
