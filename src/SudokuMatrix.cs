/*
 * Builds, thins and logically solves a 9x9 sudoku stored as bytes in SudokuMatrix.matrix. After
 * RestartMatrix, each NewMatrix call tries to place one digit in the current row, starting at an x
 * chosen by XRandom. Per-digit lock flags keep any x line or 3x3 block from getting that digit
 * twice, and ChangeDigit moves a blocking digit when the row has no room. NewVisualList then hides
 * cells one at a time and keeps a hide only if repeated RunSolution passes still fill the grid
 * without repeats. Clue positions live in the static solutionArea, so InitSolution must run before
 * RunSolution for a new grid.
 */
using System;
using System.Runtime.InteropServices;


namespace Sudoku
{
    /// <summary>
    /// Per-cell flags of one layer, one bit each, so all eight fill the byte.
    /// </summary>
    [Flags]
    public enum TFlags : byte
    {
        /// <summary>
        /// In digit layer n, lockQuad marks the cell holding n, lockX the cells sharing its y,
        /// lockY the cells sharing its x and lockArea its 3x3 block. solutionFlag marks n as a
        /// candidate for the cell. VisibleFlag and mustVisiFlag are used in layer 1.
        /// </summary>
        lockQuad      = 1,
        lockX         = 2,
        lockY         = 4,
        lockArea      = 8,
        VisibleFlag   = 16,
        solutionFlag  = 32,
        mustVisiFlag  = 64,
        showErrorFlag = 128
    }

    /// <summary>
    /// Candidate mask: digit nr is bit1 shifted left by nr - 1.
    /// </summary>
    public enum TBitSet : ushort
    {
        /// <summary>
        /// Only the lowest bit is named. Masks are built by shifting it, and a ushort leaves room
        /// for 16 digits.
        /// </summary>
        bit1 = 1
    }

    public enum TGameLevel
    {
    }

    /// <summary>
    /// One cell of one layer: v is the byte as a number, s the same byte as flags.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct TMatrix
    {
        /// <summary>
        /// Writing v = 0 clears every flag at once, which ClearMatrix relies on.
        /// </summary>
        [FieldOffset(0)] public byte v;
        [FieldOffset(0)] public TFlags s;
    }

    /// <summary>
    /// Seeded pseudo-random source. SetRand fixes the state zrng, and every Rnd call advances it
    /// deterministically, so the same seed gives the same sequence of values.
    /// </summary>
    public class XRandom
    {
        private long modulus = 2147483647;
        private long mult1  = 24112;
        private long mult2  = 26143;
        private UInt64 zrng = 123456;
        public UInt32 GameNumber {get; set;}

        public void SetRand()
        {
            // rand.Next(99999) gives 0..99998. Keeping it in GameNumber means the seed can be
            // passed back to SetRand(n) to repeat the sequence.
            GameNumber = (UInt32) rand.Next(99999);
            SetRand(GameNumber);
        }

        public void SetRand(UInt64 n)
        {
            zrng = n;
            // GameNumber keeps only the low 32 bits of n, while zrng keeps all 64.
            GameNumber = (UInt32) n;
        }
        public UInt64 Rnd(UInt64 n)
        {
            // Scales the fraction from Rnd() by n and truncates. That fraction lies above 0 and is
            // at most 1, so results run from 0 to n inclusive. Example: n = 8 and a fraction of
            // 0.5 give 4.
            return (UInt64) (n * Rnd());
        }
        public System.Random rand = new System.Random();
        private double Rnd()
        {
            long hi, test1, test2;

            // Two multiply-and-reduce steps, the first with mult1 and the second with mult2. Each
            // splits hi into its low 16 bits and the rest so the partial products stay small, and
            // a negative result has modulus added back.
            hi = (long)zrng;
            test1 = (hi & 0xFFFF) * mult1;
            test2 = (hi >> 16) * mult1 + (test1 >> 16);
            hi = (test1 & 0xFFFF) - modulus + ((test2 & 0x7FFF) << 16) + (test2 >> 15);
            if (hi < 0) hi += modulus;
            test1 = (hi & 0xFFFF) * mult2;
            test2 = (hi >> 16) * mult2 + (test1 >> 16);
            hi = (test1 & 0xFFFF) - modulus + ((test2 & 0x7FFF)<<16) + (test2>>15);
            if (hi < 0) hi += modulus;
            zrng = (ulong)hi;

            // For hi from 0 to modulus - 1, hi >> 7 is at most 2^24 - 1. Forcing it odd and adding
            // 1 gives an even numerator from 2 to 2^24, so the result lies above 0 and reaches 1.0
            // at the top.
            return ((hi >> 7 | 1) + 1) / ((double)(1 << 24));
        }
    }

    public class SudokuMatrix
    {
        /// <summary>
        /// One random source serves both the NewMatrix x picks and the NewVisualList steps, so
        /// seeding it with SetRand makes both repeatable.
        /// </summary>
        public XRandom rd = new XRandom();

        /// <summary>
        /// Indexed [layer, x, y]. Layer 0 holds the generated digits; layers 1..highNum hold
        /// per-digit flags, and layer 1 also carries each cell's visibility; layer Depth holds the
        /// player's entries, and the solver writes its placed digits there too.
        /// </summary>
        public TMatrix[,,] matrix = new TMatrix[11, 9, 9];

        /// <summary>
        /// These sizes are static, so every SudokuMatrix uses the same values, including the
        /// temporaries made in NewVisualList and TestSolutionShotMode. They must fit the 11 x 9 x 9
        /// array, and the block code hard-codes blocks of three.
        /// </summary>
        public static int HSize;
        public static int vSize;
        public static int highNum;
        public static int Depth;
        /// <summary>
        /// The next digit NewMatrix places and the row it goes into. Digits 1..highNum go into one
        /// row before actualY advances.
        /// </summary>
        public           int actualNr;
        public           int actualY;
        /// <summary>
        /// changeDigitCnt is the current ChangeDigit nesting depth. epos counts how often that
        /// depth reached 10 and the placement was abandoned.
        /// </summary>
        public           int changeDigitCnt;
        public           int epos;
        public static int fhSize;
        public static int fvSize; 
        private static TGameLevel gameLevel;
        /// <summary>
        /// In OneStepMode each placing rule stops after its first placement and leaves the cell and
        /// digit in OneStepX, OneStepY and OneStepVal. The mode is set per instance, but the
        /// results are static.
        /// </summary>
        public  static int OneStepVal;
        public  bool OneStepMode;
        /// <summary>
        /// NewVisualList keeps hiding cells until its visible count drops below VisibleCnt.
        /// </summary>
        public static int VisibleCnt { get; set; }
        public static int OneStepX { get; set; }
        public static int OneStepY { get; set; }

        public int  GetDepth()          { return Depth;   }
        public int  GetHighNum()        { return highNum; }
        public int  GetHSize()          { return HSize;   }
        public int  GetVSize()          { return vSize;   }
        public void SetHSize(int hs)    { HSize = hs;     }
        public void SetVSize(int vs)    { vSize = vs;     }
        public void SetHighNum(int hn)  { highNum = hn;   }
        public void SetDepth(int d)     { Depth = d;      }
        public void SetFHSize(int fh)   { fhSize = fh;     }
        public void SetFVSize(int fv)   { fvSize = fv;     }
        public void SetGameLevel(TGameLevel gl) { gameLevel = gl;}
        public TGameLevel GetGameLevel()        { return gameLevel;}

        /*-------------------------------------------*/
        public void Init()
        {
            // Resets the NewMatrix counters without touching the grid. RestartMatrix resets the
            // same counters and also clears layers 0..Depth.
            actualNr = 1;
            actualY  = 0;
            changeDigitCnt = 0;
            epos = 0;
        }
        /*-------------------------------------------*/
        public void CopyFrom(SudokuMatrix a)
        {
            // Copies each cell's byte, flags included, for layers 0..Depth; higher layers keep
            // what they held. Depth must be at most 10 to stay inside the array.
            for (byte sp = 0; sp <= Depth; sp++)
                for (byte i = 0; i < HSize; i++)
                    for (byte j = 0; j < vSize; j++)
                        matrix[sp, i, j].v = a.matrix[sp, i, j].v;
        }
        /*-------------------------------------------*/
        public void SetSudokuNumber(byte n, byte x, byte y)
        {
            matrix[0, x, y].v = n;
        }
        /*-------------------------------------------*/
        public void SetUserNumber(byte n, byte x, byte y)
        {
            matrix[Depth, x, y].v = n;
        }
        /*-------------------------------------------*/
        public int GetSudokuNr(int x, int y)
        {
            return matrix[0 , x , y ].v;
        }
        /*-------------------------------------------*/
        public int GetUserNr(int x, int y)
        {
            // The solver also writes its placements into this layer, so after RunSolution a
            // nonzero value may be a solver placement rather than a typed entry.
            return matrix[Depth, x, y].v;
        }
        /*-------------------------------------------*/
        public void SetAreaLock(int n, int x, int y)
        {
            // Rounds to the block origin: x = 7 gives 6, so cells 6..8 are marked. solutionFlag is
            // cleared along with the lock because a digit locked in a block is no longer a
            // candidate there.
            x = x / 3 * 3;
            y = y / 3 * 3;
            for (int i = x; i <= x + 2; i++)
                for (int j = y; j <= y + 2; j++)
                {
                    Include(ref matrix[n, i, j].s, TFlags.lockArea);
                    Exclude(ref matrix[n, i, j].s, TFlags.solutionFlag);
                }

        }
        /*-------------------------------------------*/
        public void LockArray(int n, int x, int y)
        {
            // Expects n to be a digit layer 1..highNum. Besides setting the locks in layer n, it
            // clears the cell's solutionFlag in every digit layer because the cell is now filled.
            // Cells sharing its x or y, and its block, lose only candidate n.
            Include(ref matrix[n, x, y].s, TFlags.lockQuad);
            for (int nn = 1; nn <= highNum; nn++)
                Exclude(ref matrix[nn, x, y].s, TFlags.solutionFlag);
            SetAreaLock(n, x, y);

            for (int i = 0; i < HSize; i++)
            {
                Include(ref matrix[n, i, y].s, TFlags.lockX);
                Exclude(ref matrix[n, i, y].s, TFlags.solutionFlag);
            }
            for (int j = 0; j < vSize; j++)
            {
                Include(ref matrix[n, x, j].s, TFlags.lockY);
                Exclude(ref matrix[n, x, j].s, TFlags.solutionFlag);
            }
        }
        /*-------------------------------------------*/
        public void RemoveAreaLock(int n, int x, int y)
        {
            // Clears only lockArea and leaves solutionFlag as it is.
            x = x / 3 * 3;
            y = y / 3 * 3;

            for (int i = x; i <= x + 2; i++)
                for (int j = y; j <= y + 2; j++)
                    Exclude(ref matrix[n, i, j].s, TFlags.lockArea);
        }
        /*-------------------------------------------*/
        private void UnLockArray(int n, int x, int y)
        {
            // Clears the lock bits that LockArray set in layer n for this cell, its block and both
            // of its lines, so ChangeDigit can place that digit again elsewhere.
            Exclude(ref matrix[n, x, y].s, TFlags.lockQuad);
            RemoveAreaLock(n, x, y);

            for (int i = 0; i < HSize; i++)
            {
                Exclude(ref matrix[n, i, y].s, TFlags.lockX);
            }

            for (int j = 0; j < vSize; j++)
            {
                Exclude(ref matrix[n, x, j].s, TFlags.lockY);
            }
        }
        /*-------------------------------------------*/
        public int NewMatrix()
        {
            // Places digit actualNr in row actualY, starting the search at a random x from 0 to
            // HSize - 1. Returns 0 on success and also once actualY reaches vSize; returns 1 when
            // ChangeDigit gives up. The digit counter advances even when 1 is returned. Example:
            // with highNum 9, the tenth call after RestartMatrix places digit 1 in row 1.
            int i;
            int f = 0;

            if (actualY < vSize)
            {
                i = (int) rd.Rnd((UInt64) (HSize - 1));

                // An index beyond 8 would fall outside the 9-wide array. Such a pick returns
                // without advancing actualNr, so the same digit is tried again on the next call.
                if (i > 8)
                {
                   return 0;
                }
                f = PutNumber(actualNr, i, actualY);
                actualNr++;
                if (actualNr > highNum)
                {
                    actualY++;
                    actualNr = 1;
                }
           }
            return f;
        }
        /*-------------------------------------------*/
        private int PutNumber(int n, int vx, int vy)
        {
            int errCnt = 0;
            int x, y;

            x = vx;
            y = vy;

            // Walks x rightwards with wrap-around. It skips cells already filled in layer 0 and
            // cells where digit n is locked in that x line (lockY) or block (lockArea). A second
            // wrap means every cell has been checked, so ChangeDigit takes over. Example: n = 1 on
            // an empty row, starting at x = 4, stops at once at (4, y).
            while ((matrix[0, x, y].v != 0) || ((matrix[n, x, y].s & (TFlags.lockY | TFlags.lockArea)) != 0))
            {
                x += 1;
                if (x >= HSize)
                {
                    x = 0;
                    errCnt++;
                    if (errCnt == 2)
                    {
                        return ChangeDigit(n, vx, vy);
                    }
                }
            }
 
            matrix[0, x, y].v = (byte)n;

            // LockArray marks layer n so that later rows avoid this x and this block for digit n.
            LockArray(n, x, y);
            return 0;
        }
        /*-------------------------------------------*/
        private int ChangeDigit(int n, int vx, int vy)
        {

            int errCnt = 0;
            int tst;
            int testenX;
            int oldvalue;
            int ret;

            // ChangeDigit and PutNumber call each other. At depth 10 the attempt stops, epos
            // counts it and 1 is returned.
            changeDigitCnt++;
            if (changeDigitCnt >= 10)
            {
                epos++;
                changeDigitCnt--;
                return 1;
            }

            // Searches from vx, with wrap-around, for a cell in row vy where n is allowed by its x
            // line and block, whether the cell is filled or not. PutNumber found no empty cell of
            // that kind, so the cell found holds another digit. Two wraps without a match return
            // 1.
            testenX = vx;
            while ((matrix[n, testenX, vy].s & (TFlags.lockY | TFlags.lockArea)) != 0)
            {
                testenX++;
                if (testenX >= vSize)
                {
                    testenX = 0;
                    errCnt++;
                    if (errCnt == 2)
                    {
                        return 1;
                    }
                }
            }
            // The displaced digit oldvalue is lifted out and its locks are cleared. n is then put
            // at the freed cell, which PutNumber reaches first because it is now empty and open
            // for n. After that, oldvalue is given a new place searched from vx. If either step
            // fails, its nonzero result is passed up.
            oldvalue = matrix[0, testenX, vy].v;
            matrix[0, testenX, vy].v = 0;
            UnLockArray(oldvalue, testenX, vy);
 
            tst = PutNumber(n, testenX, vy);
          
            if (tst == 0)
                ret = PutNumber(oldvalue, vx, vy);
            else
                ret = tst;
           
            changeDigitCnt--;
            return ret;
        }
        /*-------------------------------------------*/
        public void RestartMatrix()
        {
            // ClearMatrix zeroes whole bytes, so all lock and visibility flags in layers 0..Depth
            // are dropped too.
            epos = 0;
            actualY = 0;
            actualNr = 1;
            changeDigitCnt = 0;
            ClearMatrix(0, Depth);
        }
        /*-------------------------------------------*/
        public void NewVisualList()
        {
            int i, j;
            int y2 = 0;
            int tx = 0;
            int ty = 0;
            int x2 = 0;
            bool ready = false;
            int sum;
            int k = 0;
            int lcnt1 = 0;
            int cc = 0;
            // tmp is the working grid with hides applied. backup holds tmp as it was before the
            // current hide, so a failed test can be rolled back.
            SudokuMatrix tmp = new SudokuMatrix();
            SudokuMatrix backup = new SudokuMatrix();

            // k counts visible cells, starting from all HSize * vSize. Each kept hide lowers it by
            // 1, and once it is below VisibleCnt the loop winds down.
            k = HSize * vSize;

            tmp.CopyFrom(this);
            for (i = 0; i < HSize; i++)
                for (j = 0; j < vSize; j++)
                    Include(ref tmp.matrix[1, i, j].s, TFlags.VisibleFlag);


            i = 0; j = 0;
            while (!ready)
            {
                // Steps forward through the cells, x fastest and wrapping into the next y, past
                // sum visible cells, where sum runs from 0 to HSize. A visible cell marked
                // mustVisiFlag stops the walk early. Example: from (8, 0) with sum 1, the walk
                // moves to (0, 1) and stops there if that cell is visible.
                sum = (int)rd.Rnd((UInt32) HSize);
                while (sum > 0)
                {
                    i++;
                    if (i >= HSize)
                    {
                        i = 0;
                        j++;
                    }
                    if (j >= vSize)
                    {
                        j = 0;
                    }

                    if ((tmp.matrix[1, i, j].s & TFlags.VisibleFlag) != 0)
                    {
                        lcnt1++;
                        if ((tmp.matrix[1, i, j].s & TFlags.mustVisiFlag) != 0)
                            break;
                        sum--;
                    }
                    // ready is set inside the walk but read only by the outer while, so the
                    // current pick is still tested once more. cc counts picks since the last kept
                    // hide; lcnt1 counts the visible cells passed in this walk.
                    if (cc > 100)
                        ready = true;
                    if (lcnt1 > 150)
                        ready = true;
                    if (k < VisibleCnt)
                        ready = true;
                }

                cc++;
                lcnt1 = 0;

                // Takes a snapshot before hiding. Exclude returns false when the cell was already
                // hidden; k is then raised so that the k-- after a passing test leaves the count
                // unchanged.
                backup.CopyFrom(tmp);
              
                if (Exclude(ref tmp.matrix[1, i, j].s, TFlags.VisibleFlag) == false)
                    k++;

                // The solver writes placements into layer Depth, so that layer is emptied first.
                // InitSolution then records tmp's visibility in solutionArea.
                tmp.ClearMatrix(Depth, Depth);
            
                InitSolution(ref tmp);

                // Runs solver passes until one places nothing. With shotMode false there is no
                // guessing, so only the logical rules can fill the grid.
                do
                {
                } while (RunSolution(ref tmp, false) != 0);
    
                // A repeat or an empty cell means the puzzle can no longer be finished by these
                // rules: tmp is restored and the cell is marked mustVisiFlag. Otherwise the hide
                // is kept.
                if (TestGame(tmp, ref tx, ref ty, ref x2, ref y2) > 0)
                {
                    tmp.CopyFrom(backup);
                    Include(ref tmp.matrix[1, i, j].s, TFlags.mustVisiFlag);
                }
                else
                {
                    cc = 0;
                    k--;
                }
            }
            
            // Copies the thinned grid back and empties the player layer, which may still hold
            // solver placements from the last test.
            CopyFrom(tmp);
            ClearMatrix(Depth, Depth);
        }

        /*-------------------------------------------*/
        public void ClearMatrix(int a, int z)
        {
            // Zeroes whole bytes for layers a..z inclusive, dropping values and all flags
            // together. ClearMatrix(Depth, Depth) empties only the player layer.
            for (int sp = a; sp <= z; sp++)
                for (int i = 0; i < HSize; i++)
                    for (int j = 0; j < vSize; j++)
                        matrix[sp, i, j].v = 0;
        }
        /*-------------------------------------------*/
        private static bool Exclude(ref TFlags bset, TFlags flag)
        {
            // Clears flag and reports whether any bit changed. XOR with all eight flags gives the
            // complement. Example: bset with VisibleFlag and mustVisiFlag (80) and flag
            // VisibleFlag: 255 XOR 16 = 239 and 80 AND 239 = 64, so true is returned.
            TFlags nset;

            nset = bset;
            bset = bset & (flag ^ (TFlags.lockQuad | TFlags.lockX | TFlags.lockY | TFlags.lockArea | TFlags.VisibleFlag | TFlags.solutionFlag | TFlags.mustVisiFlag | TFlags.showErrorFlag));
            return (bset != nset);
        }
        /*-------------------------------------------*/
        public static void Include(ref TFlags bset, TFlags flag)
        {
            bset |= flag;
        }

        private static int solX = 8;
        private static int solY = 8;

        private static TFlags[,] solutionArea = new TFlags[9, 9];
        /*-------------------------------------------*/
        public void InitSolution(ref SudokuMatrix m)
        {
            // Copies m's layer 1 visibility into the static solutionArea, because ResetSolution
            // clears layer 1 on every pass and RunSolution reads clues from here. The fixed bounds
            // solX and solY cover a 9x9 grid.
            for (int i = 0; i <= solX; i++)
                for (int j = 0; j <= solY; j++)
                {
                    solutionArea[i, j] = 0;

                    if ((m.matrix[1, i, j].s & TFlags.VisibleFlag) != 0)
                        Include(ref solutionArea[i, j], TFlags.VisibleFlag);
                }

            ResetSolution(ref m);
        }
        /*-------------------------------------------*/
        private static void ResetSolution(ref SudokuMatrix m)
        {
            short n, vz;

            // Clears values in digit layers 1..highNum, then locks every visible clue from layer 0
            // and every player entry, so each pass starts from the current grid.
            m.ClearMatrix(1, highNum);
            for (short i = 0; i < HSize; i++)
                for (short j = 0; j < vSize; j++)
                {
                    n = (short)m.GetUserNr(i, j);
                    // Visible cells lock their generated digit; hidden cells lock their player or
                    // solver entry. The lock in layer n is what later removes n as a candidate
                    // from that cell's lines and block.
                    if ((solutionArea[i, j] & TFlags.VisibleFlag) != 0)
                    {
                        vz = (short)m.GetSudokuNr(i, j);
                        m.LockArray(vz, i, j);
                    }
                    else
                    if (n != 0)
                        m.LockArray(n, i, j);
                }
        }
        /*-------------------------------------------*/
        private static void SetSolutionFlags(ref SudokuMatrix m)
        {
            // Marks digit nr as a candidate in each empty hidden cell whose byte in layer nr is 0,
            // meaning no lock set by ResetSolution covers it. Example: if 5 already sits in the
            // cell's block, layer 5 has lockArea there, so 5 gets no solutionFlag.
            short nr;
            for (short i = 0; i < HSize; i++)
                for (short j = 0; j < vSize; j++)
                    if ((m.GetUserNr(i, j) == 0) && (solutionArea[i, j] & TFlags.VisibleFlag) == 0)
                    {
                        for (nr = 1; nr <= highNum; nr++)
                            if (m.matrix[nr, i, j].v == 0)
                                Include(ref m.matrix[nr, i, j].s, TFlags.solutionFlag);
                    }
        }
        /*-------------------------------------------*/
        private static short TestSolutionUniPosFlags(ref SudokuMatrix m)
        {
            // Test auf genau eine Lösung innerhalb eines Feldes
            short i, j, k, cnt;
            short number = 0;
            byte  nr = 0;

            // A cell with exactly one candidate gets that digit, locked and written to layer Depth.
            // Locks apply during the scan, so later cells already see them. In OneStepMode the
            // first placement is reported through OneStepX, OneStepY and OneStepVal, and 1 is
            // returned.
            for (j = 0; j < HSize; j++)
                for (k = 0; k < vSize; k++)
                {
                    cnt = 0;
                    for (i = 1; i <= highNum; i++)
                    {
                        if ((m.matrix[i, j, k].s & TFlags.solutionFlag) != 0)
                        {
                            nr = (byte)i;
                            cnt++;
                        }
                    }
                    // nr holds the last candidate seen, which is the only one when cnt == 1.
                    if (cnt == 1)
                    {
                        m.LockArray(nr, j, k);
                        m.matrix[Depth, j, k].v = nr;
                        number++;
                        if (m.OneStepMode)
                        {
                          OneStepX    = j;
                          OneStepY    = k;
                          OneStepVal  = nr;
                          return 1;
                        }
                    }
                }
            return number;
        }
        /*-------------------------------------------*/
        private static short TestSolutionUniNumberArea(ref SudokuMatrix m)
        {
            // Test auf genau eien Lösung innerhalb eines Bereichs
            short i, j, k;
            short xx = 0, yy = 0;
            short xp, yp, sum;
            short cnt = 0;
            byte  nr = 0;

            // For each 3x3 block and each digit, if only one cell in the block has that candidate,
            // the digit goes there. Locks apply at once, so later digits and blocks see the
            // change.
            for (j = 0; j < HSize; j += 3)
                for (k = 0; k < vSize; k += 3)
                {
                    for (i = 1; i <= highNum; i++)
                    {
                        sum = 0;
                        for (xp = 0; xp <= 2; xp++)
                            for (yp = 0; yp <= 2; yp++)
                            {
                                if ((m.matrix[i, j + xp, k + yp].s & TFlags.solutionFlag) != 0)
                                {
                                    nr = (byte)i;
                                    sum++;
                                    xx = (short)(j + xp);
                                    yy = (short)(k + yp);
                                }
                            }
                        if (sum == 1)
                        {
                            m.LockArray(nr, xx, yy);
                           m.matrix[Depth, xx, yy].v = nr;
                            cnt++;
                            if (m.OneStepMode)
                            {
                               OneStepX   = xx;
                               OneStepY   = yy;
                               OneStepVal = nr;
                               return 1;
                            }
                        }
                    }
                }

            return cnt;
        }
        /*-------------------------------------------*/
        private static int TestSolutionUniNumberXY(ref SudokuMatrix m)
        {
            // Test auf genau eine Lösung in einer Zeile:
            int i, j, k;
            int xx = 0, yy = 0;
            int sum;
            int cnt = 0;

            // The first pass places a digit when it has a single candidate cell among the cells
            // sharing one x. The second pass does the same for cells sharing one y. Returns the
            // number placed.
            for (i = 1; i <= highNum; i++)
            {
                for (j = 0; j < HSize; j++)
                {
                    sum = 0;
                    for (k = 0; k < vSize; k++)
                    {
                        if ((m.matrix[i, j, k].s & TFlags.solutionFlag) != 0)
                        {
                            yy = k;
                            sum++;
                        }
                    }
                    if (sum == 1)
                    {
                        m.LockArray(i, j, yy);
                        m.matrix[Depth, j, yy].v = (byte)i;
                        cnt++;
                        if (m.OneStepMode)
                        {
                            OneStepX   = j;
                            OneStepY   = yy;
                            OneStepVal = i;
                            return 1;
                        }
                    }
                }
            }

            // Test auf genau eine Lösung in einer Spalte: 
            for (i = 1; i <= highNum; i++)
            {
                for (k = 0; k < vSize; k++)
                {
                    sum = 0;
                    for (j = 0; j < HSize; j++)
                    {
                        if ((m.matrix[i, j, k].s & TFlags.solutionFlag) != 0)
                        {
                            xx = j;
                            sum++;
                        }
                    }
                    if (sum == 1)
                    {
                        m.LockArray(i, xx, k);
                        m.matrix[Depth, xx, k].v = (byte)i;
                        cnt++;
                        if (m.OneStepMode)
                        {
                            OneStepX   = xx;
                            OneStepY   = k;
                            OneStepVal = i;
                            return 1;
                        }
                    }
                }
            }
            return cnt;
        }
        /*-------------------------------------------*/
        private static void ReservXYPair(ref SudokuMatrix m, int x1, int y1, int x2, int y2, TBitSet flag)
        {
            int nr;
            TBitSet bit;


            // Walks the digit mask alongside nr, where the bit for nr is bit1 << (nr - 1). Every
            // digit outside flag loses candidacy in both cells, leaving only the pair's two
            // digits. Example: flag 0b10100 keeps 3 and 5.
            bit = TBitSet.bit1;
            for (nr = 1; nr <= highNum; nr++)
            {
                if ((bit & flag) == 0)
                {
                    Exclude(ref m.matrix[nr, x1, y1].s, TFlags.solutionFlag);
                    Exclude(ref m.matrix[nr, x2, y2].s, TFlags.solutionFlag);
                }
                bit = (TBitSet)((ushort)bit << 1);
            }
        }
        /*-------------------------------------------*/
        private static void ExclSolutionArea(ref SudokuMatrix m, int x1, int y1, int x2, int y2, TBitSet flags)
        {
            int nr;
            int i, j;
            // Removes the pair's digits from the block of (x1, y1), but only from cells whose x
            // differs from both x1 and x2 and whose y differs from both y1 and y2. Example: a pair
            // at (0, 1) and (0, 2) clears them from (1, 0) and (2, 0) only.
            int x = x1 / 3 * 3;
            int y = y1 / 3 * 3;

            TBitSet bit = TBitSet.bit1;

            for (nr = 1; nr <= highNum; nr++)
            {
                for (i = x; i <= x + 2; i++)
                    for (j = y; j <= y + 2; j++)
                        if ((bit & flags) != 0)
                        {
                            if (i != x1 && i != x2)
                                if (j != y1 && j != y2)
                                    Exclude(ref m.matrix[nr, i, j].s, TFlags.solutionFlag);
                        }
                bit = (TBitSet)((ushort)bit << 1);
            }
        }

        /// <summary>
        /// In the block at (ax, ay), removes the digits in n1 from each cell whose x is not x and
        /// whose y is neither y1 nor y2.
        /// </summary>
        private static void ExclSolutionX(ref SudokuMatrix m, int ax, int ay, int x, int y1, int y2, TBitSet n1)
        {
            for (int i = ax; i <= ax + 2; i++)
                for (int j = ay; j <= ay + 2; j++)
                {
                    if (x != i && j != y1 && j != y2)
                    {
                        int nr;
                        TBitSet bit = TBitSet.bit1;
                        for (nr = 1; nr <= highNum; nr++)
                        {
                            if ((bit & n1) != 0)
                                Exclude(ref m.matrix[nr, i, j].s, TFlags.solutionFlag);

                            bit = (TBitSet)((ushort)bit << 1);
                        }
                    }
                }
        }

        /// <summary>
        /// Mirrors ExclSolutionX: it skips cells at y and cells at x1 or x2.
        /// </summary>
        private void ExclSolutionY(ref SudokuMatrix m, int ax, int ay, int x1, int x2, int y, TBitSet n1)
        {
            for (int i = ax; i <= ax + 2; i++)
                for (int j = ay; j <= ay + 2; j++)
                {
                    if (y != j && i != x1 && i != x2)
                    {
                        int nr;
                        TBitSet bit = TBitSet.bit1;
                        for (nr = 1; nr <= highNum; nr++)
                        {
                            if ((bit & n1) != 0)
                                Exclude(ref m.matrix[nr, i, j].s, TFlags.solutionFlag);
                            bit = (TBitSet)((ushort)bit << 1);
                        }
                    }
                }
        }
        /*-------------------------------------------*/
        private static void RestoreVisibleFlags(ref SudokuMatrix m)
        {
            // ResetSolution's ClearMatrix wipes layer 1's visibility, so it is put back here
            // before TestGame reads layer 1.
            for (int i = 0; i <= solX; i++)
                for (int j = 0; j <= solY; j++)
                    if ((solutionArea[i, j] & TFlags.VisibleFlag) != 0)
                        Include(ref m.matrix[1, i, j].s, TFlags.VisibleFlag);
        }
        /*-------------------------------------------*/
        private static int TestSolutionPairNumber(ref SudokuMatrix m, ref int rx, ref int ry)
        {
            // Test auf genau zwei Paare in einer Zeile:
            int i, j, k, xx, yy;
            TBitSet bit;
            int num;
            // Per-cell candidate counts and masks for one line or block. Index vSize is cleared
            // too and stays 0, so comparing a two-digit mask against it never matches.
            int[] sum = new Int32[10];
            TBitSet[] nbits = new TBitSet[10];

            num = 0;

            // For each x, two cells with the same two-candidate mask form a pair. Both are trimmed
            // to that mask, and rx and ry record the first cell. When both cells lie in one block,
            // the two digits are also removed from other cells of that block.
            for (i = 0; i < HSize; i++)
            {
                for (j = 0; j <= vSize; j++)
                {
                    sum[j] = 0;
                    nbits[j] = 0;
                }
                for (j = 0; j < vSize; j++)
                {
                    bit = TBitSet.bit1;
                    for (k = 1; k <= highNum; k++)
                    {
                        if ((m.matrix[k, i, j].s & TFlags.solutionFlag) != 0)
                        {
                            sum[j]++;
                            nbits[j] |= bit;
                        }
                        bit = (TBitSet)((ushort)bit << 1);
                    }
                }
                for (j = 0; j < vSize; j++)
                {
                    if (sum[j] == 2)
                    {
                        for (k = j + 1; k <= vSize; k++)
                        {
                            if (nbits[k] == nbits[j])
                            {
                                ReservXYPair(ref m, i, j, i, k, nbits[j]);
                                rx = i;
                                ry = j;
                                num++;
                                if (j / 3 == k / 3)
                                {
                                    ExclSolutionArea(ref m, i, j, i, k, nbits[j]);
                                }
                            }
                        }
                    }
                }
            }
            // Does the same for each y, with the roles of x and y swapped.
            for (j = 0; j < vSize; j++)
            {
                for (i = 0; i <= HSize; i++)
                {
                    sum[i] = 0;
                    nbits[i] = 0;
                }
                for (i = 0; i < HSize; i++)
                {
                    bit = TBitSet.bit1;
                    for (k = 1; k <= highNum; k++)
                    {
                        if ((m.matrix[k, i, j].s & TFlags.solutionFlag) != 0)
                        {
                            sum[i]++;
                            nbits[i] |= bit;
                        }
                        bit = (TBitSet)((ushort)bit << 1);
                    }
                }

                for (i = 0; i < vSize; i++)
                {
                    if (sum[i] == 2)
                    {
                        for (k = i + 1; k <= vSize; k++)
                        {
                            if (nbits[k] == nbits[i])
                            {
                                ReservXYPair(ref m, i, j, k, j, nbits[i]);
                                rx = i;
                                ry = j;
                                num++;
                                if (i / 3 == k / 3)
                                {
                                    ExclSolutionArea(ref m, i, j, k, j, nbits[i]);
                                }
                            }
                        }
                    }
                }
            }
            // Scans each block. Cell (i, j) inside it is flattened to index i + j * 3, so index k
            // maps back to x offset k % 3 and y offset k / 3. Example: k = 5 is offset (2, 1).
            for (xx = 0; xx < HSize; xx += 3)
                for (yy = 0; yy < vSize; yy += 3)
                {
                    for (i = 0; i <= HSize; i++)
                    {
                        sum[i] = 0;
                        nbits[i] = 0;
                    }
                    for (j = 0; j < fvSize; j++)
                        for (i = 0; i < fhSize; i++)
                        {
                            bit = TBitSet.bit1;
                            for (k = 1; k <= highNum; k++)
                            {
                                if ((m.matrix[k, xx + i, yy + j].s & TFlags.solutionFlag) != 0)
                                {
                                    sum[i + j * 3]++;
                                    nbits[i + j * 3] |= bit;
                                }
                                bit = (TBitSet)((ushort)bit << 1);
                            }
                        }

                    for (j = 0; j < fvSize; j++)
                    {
                        for (i = 0; i < fhSize; i++)
                        {
                            if (sum[i + j * 3] == 2)
                            {
                                for (k = i + 1 + j * 3; k <= vSize; k++)
                                {
                                    if (nbits[k] == nbits[i + j * 3])
                                    {
                                        ReservXYPair(ref m, xx + i, yy + j, xx + k % 3, yy + k / 3, nbits[i + j * 3]);
                                        rx = xx + i;
                                        ry = yy + j;
                                        num++;
                                        if (xx + i == xx + k % 3)
                                        {
                                            ExclSolutionX(ref m, xx, yy, xx + i, yy + j, yy + k / 3, nbits[i + j * 3]);
                                        }
                                        if (yy + j == yy + k / 3)
                                        {
                                            ExclSolutionX(ref m, xx, yy, xx + i, xx + k % 3, yy + j, nbits[i + j * 3]);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            // Returns how many pairs were found. The eliminations last only until the next
            // ResetSolution, so RunSolution uses them within the same pass.
            return num;
        }
        /*-------------------------------------------*/

        public int _RunSolution(ref SudokuMatrix m, bool shotMode)
        {
            // Instance entry point to the static solver.
            return RunSolution(ref m, shotMode);
        }

        /// <summary>
        /// One solver pass. It rebuilds locks and candidates from the layer 0 clues and layer
        /// Depth, then tries single-candidate cells, then single positions per line, then per
        /// block, and stops at the first rule that places something. Only if none of them places
        /// anything are pairs applied and the three rules retried. Returns the count placed (1 in
        /// OneStepMode); callers repeat until 0.
        /// </summary>
        public  static int RunSolution(ref SudokuMatrix m, bool shotMode)
        {
            int rx = 0;
            int ry = 0;
            int x2 = 0;
            int y2 = 0;
            int ret = 0;

            ResetSolution(ref m);
            SetSolutionFlags(ref m);

            ret = TestSolutionUniPosFlags(ref m);

            if (ret == 0) ret = TestSolutionUniNumberXY(ref m);
            if (ret == 0) ret = TestSolutionUniNumberArea(ref m);

            if (ret == 0)
            {
                rx = ry = -1;
                ret = TestSolutionPairNumber(ref m, ref rx, ref ry);

                if (ret != 0)
                {
                    ret = TestSolutionUniPosFlags(ref m);
                    if (ret == 0) ret = TestSolutionUniNumberXY(ref m);
                    if (ret == 0) ret = TestSolutionUniNumberArea(ref m);
                }
            }

            // In shotMode, a stalled pass that TestGame reports as having an empty cell falls back
            // to guessing in TestSolutionShotMode, which may fill m. ret stays 0, so the caller's
            // loop still ends.
            if (shotMode)
                if (ret == 0)
                    if (TestGame(m, ref rx, ref ry, ref x2, ref y2) == incompError)
                        TestSolutionShotMode(m);

            RestoreVisibleFlags(ref m);
            return ret;
        }

        /// <summary>
        /// Codes returned by TestGame: a digit repeated among cells sharing a y, among cells
        /// sharing an x, or within a block, or an empty hidden cell. TestSolutionShotMode also
        /// returns 5 when no candidate of a cell leads to a solution.
        /// </summary>
        private static short lineError = 1;
        private static short columnError = 2;
        private static short areaError = 3;
        private static short incompError = 4;

        private static short TestDoubleChar(SudokuMatrix m, ref int ex, ref int ey, ref int x2, ref int y2)
        {
            const int maxNumbers = 9;
            // lpMap[nr, 0] flags digit nr as seen in the current line or block, and [nr, 1] and
            // [nr, 2] keep where it was seen. A second sighting returns the error with (ex, ey) at
            // that cell and (x2, y2) at the first one. Visible cells count with their generated
            // digit, hidden cells with layer Depth.
            int[,] lpMap = new int[maxNumbers + 1, 3];
            int nr, i, j, k, l;
            int xx, yy;

            // Test in horizontaler Richtung
            for (yy = 0; yy < vSize; yy++)
            {
                for (i = 0; i <= maxNumbers; i++)
                    for (j = 0; j <= 2; j++)
                        lpMap[i, j] = 0;
                for (xx = 0; xx < HSize; xx++)
                {
                    if ((m.matrix[1, xx, yy].s & TFlags.VisibleFlag) != 0)
                        nr = m.GetSudokuNr(xx, yy);
                    else
                        nr = m.GetUserNr(xx, yy);

                    if (nr > 0)
                        if (lpMap[nr, 0] == 0)
                        {
                            lpMap[nr, 0] = 1;
                            lpMap[nr, 1] = xx;
                            lpMap[nr, 2] = yy;
                        }
                        else
                        {
                            ex = xx;
                            ey = yy;
                            x2 = lpMap[nr, 1];
                            y2 = lpMap[nr, 2];
                            return lineError;
                        }
                }
            }
            // Test in vertikaler Richtung 
            for (xx = 0; xx < vSize; xx++)
            {
                for (i = 0; i <= maxNumbers; i++)
                    for (j = 0; j <= 2; j++)
                        lpMap[i, j] = 0;
                for (yy = 0; yy < HSize; yy++)
                {
                    if ((m.matrix[1, xx, yy].s & TFlags.VisibleFlag) != 0)
                        nr = m.GetSudokuNr(xx, yy);
                    else
                        nr = m.GetUserNr(xx, yy);

                    if (nr > 0)
                        if (lpMap[nr, 0] == 0)
                        {
                            lpMap[nr, 0] = 1;
                            lpMap[nr, 1] = xx;
                            lpMap[nr, 2] = yy;
                        }
                        else
                        {
                            ex = xx;
                            ey = yy;
                            x2 = lpMap[nr, 1];
                            y2 = lpMap[nr, 2];
                            return columnError;
                        }
                }
            }

            // Test im Quadranten: 
            for (i = 0; i < vSize; i += 3)
                for (j = 0; j < HSize; j += 3)
                {
                    for (k = 0; k <= maxNumbers; k++)
                        for (l = 0; l <= 2; l++)
                            lpMap[k, l] = 0;
                    for (xx = i; xx <= i + 2; xx++)
                        for (yy = j; yy <= j + 2; yy++)
                        {
                            if ((m.matrix[1, xx, yy].s & TFlags.VisibleFlag) != 0)
                                nr = m.GetSudokuNr(xx, yy);
                            else
                                nr = m.GetUserNr(xx, yy);

                            if (nr > 0)
                                if (lpMap[nr, 0] == 0)
                                {
                                    lpMap[nr, 0] = 1;
                                    lpMap[nr, 1] = xx;
                                    lpMap[nr, 2] = yy;
                                }
                                else
                                {
                                    ex = xx;
                                    ey = yy;
                                    x2 = lpMap[nr, 1];
                                    y2 = lpMap[nr, 2];
                                    return areaError;
                                }
                        }
                }

            return 0;
        }

        private static int TestFreeChar(SudokuMatrix m, ref int x, ref int y)
        {
            int nr, i, j;

            // Reports the first hidden cell with no entry, scanning x in the outer loop.
            for (i = 0; i < HSize; i++)
                for (j = 0; j < vSize; j++)
                {
                    nr = m.GetUserNr(i, j);
                    if (nr == 0 && (m.matrix[1, i, j].s & TFlags.VisibleFlag) == 0)
                    {
                        x = i;
                        y = j;
                        return incompError;
                    }
                }
            return 0;
        }
        /*-------------------------------------------*/
        public static int TestGame(SudokuMatrix m, ref int x, ref int y, ref int x2, ref int y2)
        {
            // Repeats take precedence over empty cells, so 0 means the grid is full and has no
            // repeats. x and y locate the problem, and x2 and y2 also locate the first copy of a
            // repeat.
            int lp = TestDoubleChar(m, ref x, ref y, ref x2, ref y2);
            if (lp == 0)
                lp = TestFreeChar(m, ref x, ref y);
            return lp;
        }

        /*-------------------------------------------*/
        private static int TestSolutionShotMode(SudokuMatrix m)
        {
            int tx = 0;
            int ty = 0;
            int xx = 0;
            int yy = 0;
            int x2 = 0;
            int y2 = 0;
            int nr;
            int cnt;
            int lp;
            SudokuMatrix o = new SudokuMatrix();

            // Backtracking search: takes the first empty hidden cell and tries its candidates on
            // the copy o, from 1 upwards. Each guess is followed by solver passes that may in turn
            // guess further.
            cnt = TestGame(m, ref xx, ref yy, ref x2, ref y2);
            if (cnt == incompError)
            {
                o.CopyFrom(m);
                for (nr = 1; nr <= highNum; nr++)
                    if ((o.matrix[nr, xx, yy].s & TFlags.solutionFlag) != 0)
                    {
                        // The guess is written into layer Depth and locked. RunSolution with
                        // shotMode true then continues logically and recurses into further guesses
                        // when it stalls.
                        o.matrix[Depth, xx, yy].v = (byte)nr;

                        o.LockArray(nr, xx, yy);
                        cnt = -1;
                        while (cnt != 0)
                        {
                            cnt = RunSolution(ref o, true);
                        }
                        lp = TestGame(o, ref tx, ref ty, ref x2, ref y2);

                        // A full grid is copied back to m. A repeat ends the whole search with its
                        // code, without trying the next candidate.
                        if (lp == 0)
                        {
                            m.CopyFrom(o);
                            return 0;
                        }

                        if (lp == lineError || lp == columnError || lp == areaError)
                            return lp;

                        // If the grid is still incomplete, it guesses again one level deeper on o.
                        // A result of 5, meaning no candidate worked, resets o from m and moves on
                        // to the next digit; other codes are passed up.
                        if (lp == incompError)
                        {
                            lp = TestSolutionShotMode(o);
                            if (lp == 0)
                            {
                                RestoreVisibleFlags(ref o);
                                m.CopyFrom(o);
                                return 0;
                            }
                            else
                                if (lp == 5)
                                o.CopyFrom(m);
                            else
                                return lp;
                        }
                    }
                // Every candidate of the cell was tried and none led to a solution.
                return 5;
            }
            else
                return cnt;
        }
    }
}
