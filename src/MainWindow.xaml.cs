/*
 * Runs a 9x9 Sudoku game in a WPF window. It maps 81 grid labels and nine number-picker labels
 * into arrays, sends clicks to a SudokuMatrix model and repaints the labels from that model. The
 * constructor must fill LabArea and InputArea before InitBorders and ClearScreenMatrix index them.
 * Grid clicks enter the active number as a play digit, a memo or a cleared cell, depending on the
 * MemoInputMode, ClearMode and InputMode flags that the buttons and menu set. In layer 1 of the
 * matrix, VisibleFlag marks cells drawn as givens, and showErrorFlag at cell (0,0) gates the error
 * display.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO;
using System.Diagnostics;
using System.Windows.Media.Animation;


namespace Sudoku
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        // Sudoku Game Settings
        private SudokuMatrix sm;
        /// <summary>
        /// Read only for the User-Agent header that CheckVersion sends.
        /// </summary>
        static OperatingSystem osInfo = Environment.OSVersion;
        /// <summary>
        /// CheckVersion compares this against the downloaded version string, and a higher remote
        /// version triggers the update prompt.
        /// </summary>
        public static Version version = new Version(2, 0, 0);
        /// <summary>
        /// Starting border widths; Label_SizeChanged replaces them with values scaled to the window
        /// width.
        /// </summary>
        public double WideBord { get; set; } = 6;
        public double SmallBord { get; set; } = 2;

        // arrays for output
        public Label[] InputArea = new Label[9];
        /// <summary>
        /// The first index selects a row of the initializer in InitLabArray, so LabArea[0, 1] is
        /// Label11 and LabArea[1, 0] is Label3.
        /// </summary>
        public Label[,] LabArea = new Label[9, 9];

        /// <summary>
        /// Colors the selected picker number in play mode, while MemoBrush colors it in memo mode.
        /// </summary>
        public Brush PlayBrush = new SolidColorBrush(Colors.Blue);
        public Brush SelectedBackground = new SolidColorBrush(Colors.LightGray);
        public Brush MemoBrush = new SolidColorBrush(Colors.Tomato);

        /// <summary>
        /// Passive styling applies to picker labels that are not selected.
        /// </summary>
        public Brush PassivBrush = new SolidColorBrush(Colors.Black);
        public Brush PassivBackground = new SolidColorBrush(Colors.White);
        public Brush ActivBackground = new SolidColorBrush(Colors.LightCyan);

        public Brush PassivInputColor = new SolidColorBrush(Colors.Black);
        public Brush UserInputColor = new SolidColorBrush(Colors.Blue);
        /// <summary>
        /// Foreground for memo digits written into a grid cell.
        /// </summary>
        public Brush MemoActivColor = new SolidColorBrush(Colors.Red);

        public Brush VisibleColor = new SolidColorBrush(Colors.Black);
        public Brush PlayFieldColor = new SolidColorBrush(Colors.White);
        /// <summary>
        /// Background for a user entry that differs from the solution, when errors are shown.
        /// </summary>
        public Brush ErrorColor = new SolidColorBrush(Colors.SkyBlue);

        public FontWeight PassivWeight = FontWeights.SemiBold;
        public FontWeight ActiveWeight = FontWeights.Bold;
        public FontWeight LabelFontWeight { get; set; } = FontWeights.SemiBold;

        public double LabelFontSize { get; set; } = 22;
        public double MemoFontSize { get; set; } = 12;
        /// <summary>
        /// Holds 1 to 9, because LabInput_MouseDown sets it to picker index + 1; the mode buttons
        /// index InputArea[ActiveNumber - 1], so 0 would fall outside the array.
        /// </summary>
        public ushort ActiveNumber { get; set; } = 1;

        // class constructor
        public MainWindow()
        {
            // Must run first so the Label fields exist before InitLabArray reads them.
            InitializeComponent();
            // Makes the window itself the binding source for its XAML.
            DataContext = this;

            // Fills the arrays that InitBorders and ClearScreenMatrix index next; without it they
            // would hit the empty placeholder arrays.
            InitLabArray();
            InitBorders(WideBord, SmallBord);

            // Init Sudoku Matrix
            sm = new SudokuMatrix();
            // Sets 9x9 cells, highest number 9, depth 9 + 1 = 10 and 3x3 boxes.
            sm.SetHSize(9);
            sm.SetVSize(9);
            sm.SetHighNum(9);
            sm.SetDepth(sm.GetHighNum() + 1);
            sm.SetFHSize(3);
            sm.SetFVSize(3);

            // The constructor itself generates no puzzle, so the grid stays empty until a menu
            // action fills it.
            ClearScreenMatrix();

            sm.rd.SetRand();
            // Checks the Medium menu item and sets 30 visible cells for games generated later.
            SetLevel("MMedium");

            // Puts the buttons into play mode; passing null works because the handler ignores
            // sender and e.
            BtnPlayMode_Click(null, null);

            // Label10 is LabArea[8, 0], and its size alone drives font and border scaling for the
            // whole window.
            Label10.SizeChanged += Label_SizeChanged;
            this.SizeChanged += MainWindow_SizeChanged;
            // Defers the version check until the window has loaded, so any update dialog appears
            // over a window that has been laid out.
            this.Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The download is synchronous, so the window waits until the request returns or fails.
            CheckVersion();
        }

        public void InitBorders(double WideBord, double SmallBord)
        {
            // Outer edges of the 3x3 box grid get WideBord and inner edges SmallBord. With the
            // defaults 6 and 2, the frame is 6, two boxes meet with 2 + 2, and together with each
            // label's own 2 margin, cells in neighboring boxes sit 8 apart while cells inside a
            // box sit 4 apart.
            GridPlayLT.Margin = new Thickness(WideBord, WideBord, SmallBord, SmallBord);
            GridPlayMT.Margin = new Thickness(SmallBord, WideBord, SmallBord, SmallBord);
            GridPlayRT.Margin = new Thickness(SmallBord, WideBord, WideBord, SmallBord);

            GridPlayLM.Margin = new Thickness(WideBord, SmallBord, SmallBord, SmallBord);
            GridPlayMM.Margin = new Thickness(SmallBord, SmallBord, SmallBord, SmallBord);
            GridPlayRM.Margin = new Thickness(SmallBord, SmallBord, WideBord, SmallBord);

            GridPlayLB.Margin = new Thickness(WideBord, SmallBord, SmallBord, WideBord);
            GridPlayMB.Margin = new Thickness(SmallBord, SmallBord, SmallBord, WideBord);
            GridPlayRB.Margin = new Thickness(SmallBord, SmallBord, WideBord, WideBord);

            // Gives all 81 grid labels the same small margin.
            for (int j = 0; j < 9; j++)
            {
                for (int i = 0; i < 9; i++)
                {
                    LabArea[i, j].Margin = new Thickness(SmallBord);
                }
            }

            InputMargin.Margin = new Thickness(WideBord);

            // Gives the nine picker labels the same small margin.
            for (int i = 0; i < 9; i++)
            {
                InputArea[i].Margin = new Thickness(SmallBord);
            }
        }

        private void InitLabArray()
        {
            // Each initializer row fills one x index, and its nine labels step by 9 in label
            // number along y.
            LabArea = new Label[,] {
                                        {Label2, Label11, Label20, Label29, Label38, Label47, Label56, Label65, Label74},
                                        {Label3, Label12, Label21, Label30, Label39, Label48, Label57, Label66, Label75},
                                        {Label4, Label13, Label22, Label31, Label40, Label49, Label58, Label67, Label76},
                                        {Label5, Label14, Label23, Label32, Label41, Label50, Label59, Label68, Label77},
                                        {Label6, Label15, Label24, Label33, Label42, Label51, Label60, Label69, Label78},
                                        {Label7, Label16, Label25, Label34, Label43, Label52, Label61, Label70, Label79},
                                        {Label8, Label17, Label26, Label35, Label44, Label53, Label62, Label71, Label80},
                                        {Label9, Label18, Label27, Label36, Label45, Label54, Label63, Label72, Label81},
                                        {Label10, Label19, Label28, Label37, Label46, Label55, Label64, Label73, Label82},
                                      };

            // InputArea[i] stands for digit i + 1, matching how LabInput_MouseDown sets
            // ActiveNumber.
            InputArea = new Label[] {Label83, Label84, Label85, Label86, Label87, Label88, Label89, Label90, Label91 };
        }
        /// <summary>
        /// True while the player types in a new puzzle; SwitchInputMode toggles it and sets the
        /// matching title and menu check.
        /// </summary>
        public bool InputMode { get; set; }
        public bool MemoInputMode { get; set; }
        public bool ClearMode { get; set; }
        public bool SolutionMode { get; set; }
        /// <summary>
        /// Holds the number from the Requester dialog, which MSelectGame_Click accepts only from 1
        /// to 999999.
        /// </summary>
        public uint RndStart { get; set; }
        public bool NumAnimation { get; set; }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps a fixed aspect ratio; for example a width of 1200 forces a height of 1000, so
            // a resize that changes only the height is undone.
            Height = Width / 1.2;
        }

        private void Label_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Sizes digits from Label10's smaller side; for example a 44 x 50 cell gives 44 / 1.1
            // - 6 = 34, and memos get 17.
            LabelFontSize = Math.Min(Label10.ActualHeight, Label10.ActualWidth) / 1.1 - 6;
            MemoFontSize = LabelFontSize / 2 ;
            SetFontSize();
            // Column widths follow the window width; at a width of 1000 they are 15, 30, 100, 30
            // and 180, and column 1 keeps its XAML definition.
            MainGrid.ColumnDefinitions[0].Width = new GridLength(Width * 0.015);
            MainGrid.ColumnDefinitions[2].Width = new GridLength(Width * 0.03);
            MainGrid.ColumnDefinitions[3].Width = new GridLength(Width * 0.1);
            MainGrid.ColumnDefinitions[4].Width = new GridLength(Width * 0.03);
            MainGrid.ColumnDefinitions[5].Width = new GridLength(Width * 0.18);
            // At a width of 1000 this yields borders of 2.5 and 7.5, which are passed to
            // InitBorders.
            double sb = Width * 0.0025;
            double wb = Width * 0.0075;
            InitBorders(wb, sb);
        }


        /// <summary>
        /// Adding 0x30 turns 0 to 9 into the characters '0' to '9', so 7 prints as '7'.
        /// </summary>
        public void PrintDigit(int xPos, int yPos, int value, Brush brush)
        {
            LabArea[xPos, yPos].Foreground = brush;
            LabArea[xPos, yPos].Content = (char)(value + 0x30);
        }

        /// <summary>
        /// Prints the solution digit only where layer 1 has VisibleFlag, in VisibleColor; both
        /// loops run to HSize, which is 9 like vSize.
        /// </summary>
        private void ShowVisibleNumbers()
        {
            for (short x = 0; x < SudokuMatrix.HSize; x++)
            {
                for (short y = 0; y < SudokuMatrix.HSize; y++)
                {
                    if ((sm.matrix[1, x, y].s & TFlags.VisibleFlag) != 0)
                    {
                        PrintDigit(x, y, sm.GetSudokuNr(x, y), VisibleColor);
                    }

                }
            }
        }

        /// <summary>
        /// Prints every nonzero user number with the full font size and stretch alignment,
        /// overriding memo styling on those cells.
        /// </summary>
        public void ShowUserNumbers()
        {
            for (ushort x = 0; x < SudokuMatrix.HSize; x++)
            {
                for (ushort y = 0; y < SudokuMatrix.vSize; y++)
                {
                    if (sm.GetUserNr(x, y) != 0)
                    {
                        LabArea[x, y].FontSize = LabelFontSize;
                        LabArea[x, y].VerticalAlignment = VerticalAlignment.Stretch;
                        LabArea[x, y].HorizontalAlignment = HorizontalAlignment.Stretch;
                        PrintDigit(x, y, sm.GetUserNr(x, y), UserInputColor);
                    }
                }
            }
        }

        public void SetNumAnimation(ushort x, ushort y)
        {
        }


        /// <summary>
        /// Resets only the labels, not the model; setting Tag to null marks each cell as non-memo,
        /// so SetFontSize gives it the large font.
        /// </summary>
        public void ClearScreenMatrix()
        {
            for (ushort x = 0; x < SudokuMatrix.HSize; x++)
            {
                for (ushort y = 0; y < SudokuMatrix.vSize; y++)
                {
                    LabArea[x, y].FontSize = LabelFontSize;
                    LabArea[x, y].Tag = null;
                    LabArea[x, y].Content = "";
                    LabArea[x, y].Background = PlayFieldColor;
                    LabArea[x, y].HorizontalAlignment = HorizontalAlignment.Stretch;
                    LabArea[x, y].VerticalAlignment = VerticalAlignment.Stretch;
                    LabArea[x, y].FontFamily = new FontFamily("Arial");
                    LabArea[x, y].FontWeight = LabelFontWeight;
                }
            }
        }
        /// <summary>
        /// Called after each resize so the new sizes reach labels whose font was already set.
        /// </summary>
        public void SetFontSize()
        {
            for (ushort x = 0; x < SudokuMatrix.HSize; x++)
            {
                for (ushort y = 0; y < SudokuMatrix.vSize; y++)
                {
                    // A non-null Tag is set only by memo input and marks a cell to keep the small
                    // memo font.
                    if (LabArea[x, y].Tag == null)
                    {
                        LabArea[x, y].FontSize = LabelFontSize;
                    }
                    else
                    {
                        LabArea[x, y].FontSize = MemoFontSize;
                    }
                }
            }

            for (short i = 0; i < SudokuMatrix.HSize; i++)
            {
                InputArea[i].FontSize = LabelFontSize;
            }

            // With a label font of 34, buttons get 34 / 2.1 + 3, about 19.2, and the menu gets 34
            // / 2 + 8 = 25.
            double ButtonFontSize = LabelFontSize / 2.1 + 3;
            BtnClear.FontSize = ButtonFontSize;
            BtnMemoMode.FontSize = ButtonFontSize;
            BtnNeuGame.FontSize = ButtonFontSize;
            BtnNextStep.FontSize = ButtonFontSize;
            BtnPlayMode.FontSize = ButtonFontSize;
            BtnShowError.FontSize = ButtonFontSize;
            BtnSolution.FontSize = ButtonFontSize;

            MainMenu.FontSize = LabelFontSize / 2 + 8;
        }


        /// <summary>
        /// Resets all nine picker labels to passive styling and then highlights only the clicked
        /// one, so exactly one stays selected.
        /// </summary>
        private void LabInput_MouseDown(object sender, MouseButtonEventArgs e)
        {
            for (ushort i = 0; i < 9; i++)
            {
                InputArea[i].Foreground = PassivInputColor;
                InputArea[i].Background = PassivBackground;
                InputArea[i].FontWeight = PassivWeight;
                if (sender == InputArea[i])
                {
                    // The highlight color shows whether the next grid click writes a play digit or
                    // a memo.
                    InputArea[i].Foreground = MemoInputMode ? MemoBrush : PlayBrush;

                    InputArea[i].FontWeight = ActiveWeight;
                    InputArea[i].Background = SelectedBackground;
                    ActiveNumber = (ushort)(i + 1);
                }
            }
        }

        /// <summary>
        /// Leaves memo and clear mode; only the active picker label is recolored, while the others
        /// keep the passive styling from LabInput_MouseDown.
        /// </summary>
        private void BtnPlayMode_Click(object sender, RoutedEventArgs e)
        {
            MemoInputMode = false;
            ClearMode = false;
            InputArea[ActiveNumber - 1].Foreground = PlayBrush;
            BtnPlayMode.Background = SelectedBackground;
            BtnMemoMode.Background = PassivBackground;
            BtnClear.Background = PassivBackground;
        }

        private void BtnMemoMode_Click(object sender, RoutedEventArgs e)
        {
            MemoInputMode = true;
            ClearMode = false;
            InputArea[ActiveNumber - 1].Foreground = MemoBrush;
            BtnPlayMode.Background = PassivBackground;
            BtnMemoMode.Background = SelectedBackground;
            BtnClear.Background = PassivBackground;
        }

        /// <summary>
        /// Leaves MemoInputMode unchanged, and ClearMode stays on until the play or memo button is
        /// pressed.
        /// </summary>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            BtnPlayMode.Background = PassivBackground;
            BtnMemoMode.Background = PassivBackground;
            BtnClear.Background = SelectedBackground;
            ClearMode = true;
        }

        /// <summary>
        /// Calls NewMatrix until actualY reaches vSize, restarting the matrix whenever NewMatrix
        /// returns nonzero; the loop has no other exit, so it ends only when generation succeeds.
        /// </summary>
        public void MakeNewGame()
        {

            while (true)
            {
                if (sm.actualY >= SudokuMatrix.vSize) break;

                if (sm.NewMatrix() != 0) sm.RestartMatrix();
            }

            ClearScreenMatrix();

            // Chooses the visible cells and draws them, then sets showErrorFlag so
            // MShowErrors_Click works for the new game.
            sm.NewVisualList();
            ShowVisibleNumbers();
            sm.matrix[1, 0, 0].s |= TFlags.showErrorFlag;
        }

        /// <summary>
        /// Restarts the model and clears the labels before generating, and puts the game number
        /// into the title.
        /// </summary>
        private void StartNewGame()
        {
            sm.RestartMatrix();
            ClearScreenMatrix();
            Title = "Sudoku Game : " + sm.rd.GameNumber.ToString();
            MakeNewGame();
        }

        /// <summary>
        /// Only called from LabPlay_MouseDown after FindLabel has already matched the sender to a
        /// grid cell.
        /// </summary>
        public void ClearLabel(Label sender)
        {
            byte XPos = 0;
            byte YPos = 0;

            FindLabel(sender, ref XPos, ref YPos);
            // Cells with VisibleFlag are givens and cannot be cleared; other cells lose their user
            // number, text and error background.
            if ((sm.matrix[1, XPos, YPos].s & TFlags.VisibleFlag) == 0)
            {
                sm.SetUserNumber(0, XPos, YPos);
                LabArea[XPos, YPos].Content = "";
                LabArea[XPos, YPos].Background = PlayFieldColor;
            }
        }

        /// <summary>
        /// Searches all 81 labels in turn; on no match it returns false and leaves x and y
        /// unchanged.
        /// </summary>
        private bool FindLabel(object sender, ref byte x, ref byte y)
        {
            for (byte xPos = 0; xPos < SudokuMatrix.HSize; xPos++)
            {
                for (byte yPos = 0; yPos < SudokuMatrix.vSize; yPos++)
                {
                    if (sender == LabArea[xPos, yPos])
                    {
                        x = xPos;
                        y = yPos;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Main Menu
        /// </summary>
        private void MNewGame_Click(object sender, RoutedEventArgs e)
        {
            // Leaves input mode first so the title and the menu check are reset before the model
            // is replaced.
            if (InputMode) SwitchInputMode();
            ClearScreenMatrix();
            sm = new SudokuMatrix();
            sm.rd.SetRand();
            StartNewGame();
        }

        private void MSelectGame_Click(object sender, RoutedEventArgs e)
        {
            if (InputMode) SwitchInputMode();
            Requester rq = new Requester(this);
            rq.ShowDialog();
            RndStart = rq.Result;
            rq = null;

            // Any other result, including 0, leaves the current game untouched.
            if (RndStart > 0 && RndStart < 1000000)
            {
                sm.rd.SetRand(RndStart);
                // Clears all layers from 0 through Depth before the seeded game is generated.
                sm.ClearMatrix(0, SudokuMatrix.Depth);
                StartNewGame();
            }
        }

        /// <summary>
        /// Entering clears the model and the screen. Leaving turns every cell with a nonzero
        /// layer-0 value into a given by adding VisibleFlag in layer 1, then draws those cells.
        /// </summary>
        public void SwitchInputMode()
        {
            if (!InputMode)
            {
                sm.ClearMatrix(0, SudokuMatrix.Depth);
                ClearScreenMatrix();
                InputMode = true;
                Title = "AlvaDex Sudoku Input Mode";
                MInputGame.IsChecked = true;
            }
            else
            {
                InputMode = false;
                Title = "AlvaDex Sudoku";
                MInputGame.IsChecked = false;

                // Both bounds are 9, so the swapped use of HSize and vSize covers every cell.
                for (int yPos = 0; yPos < SudokuMatrix.HSize; yPos++)
                {
                    for (int xPos = 0; xPos < SudokuMatrix.vSize; xPos++)
                    {
                        if (sm.matrix[0, xPos, yPos].v != 0)
                        {
                            SudokuMatrix.Include(ref sm.matrix[1, xPos, yPos].s, TFlags.VisibleFlag);
                        }
                    }
                }

                ShowVisibleNumbers();
            }
        }
     
        private void MInputGame_Click(object sender, RoutedEventArgs e)
        {
            SwitchInputMode();
        }

        private void MLoadGame_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms dialog, whose result is compared with DialogResult.OK.
            System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            openFileDialog1.DefaultExt = "sdu";
            openFileDialog1.Title = "Load Sudoku";
            if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Keeps a copy of the current game so a failed load can restore it.
                SudokuMatrix before = new SudokuMatrix();
                FileStream df = null;
                before.CopyFrom(sm);
                try
                {
                    sm.ClearMatrix(0, SudokuMatrix.Depth);
                    ClearScreenMatrix();

                    df = new FileStream(openFileDialog1.FileName, FileMode.Open);
                    BinaryReader dataFile = new BinaryReader(df);

                    // Reads Depth + 1 layers of 81 bytes each in z, x, y order; if Depth is 10, a
                    // file holds 11 x 81 = 891 bytes.
                    for (int z = 0; z <= SudokuMatrix.Depth; z++)
                    {
                        for (int x = 0; x < SudokuMatrix.HSize; x++)
                        {
                            for (int y = 0; y < SudokuMatrix.vSize; y++)
                            {
                                // A file that is too short makes ReadByte throw
                                // EndOfStreamException, which leads to the restore path below.
                                sm.matrix[z, x, y].v = dataFile.ReadByte();
                            }
                        }
                    }

                    // The board is redrawn only after every byte has been read.
                    df.Close();
                    ShowUserNumbers();
                    ShowVisibleNumbers();
                }
                catch (Exception)
                {
                    // A file that can't be read in full is closed, and the game shown before stays.
                    if (df != null) df.Close();
                    sm.CopyFrom(before);
                    ShowUserNumbers();
                    ShowVisibleNumbers();
                    Question InputMsg = new Question("Load Sudoku", "The file could not be read.", this);
                    InputMsg.ShowDialog();
                }
            }
        }

        private void MSaveDame_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog1.DefaultExt = "sdu";
            saveFileDialog1.Title = "Save Sudoku as: ";
            if (saveFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // FileMode.Create replaces any existing file with the same name.
                    FileStream df = new FileStream(saveFileDialog1.FileName, FileMode.Create);
                    BinaryWriter dataFile = new BinaryWriter(df);

                    // Writes the layers in the same z, x, y order that MLoadGame_Click reads them.
                    for (int z = 0; z <= SudokuMatrix.Depth; z++)
                    {
                        for (int x = 0; x < SudokuMatrix.HSize; x++)
                        {
                            for (int y = 0; y < SudokuMatrix.vSize; y++)
                            {
                                dataFile.Write(sm.matrix[z, x, y].v);
                            }
                        }
                    }

                    df.Close();
                }
                catch (Exception)
                {
                    // A beep is the only sign that saving failed.
                    Console.Beep();
                }
            }
        }

        private void MExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Checks only the menu item whose Name equals name. An unknown name unchecks all items and
        /// leaves VisibleCnt as it was; the current board is not redrawn.
        /// </summary>
        private void SetLevel(string name)
        {
            // Every item in MLevel must be a MenuItem, or the foreach cast throws.
            foreach (MenuItem mi in MLevel.Items)
            {
                mi.IsChecked = mi.Name == name;
            }

            switch (name)
            {
                case "MKids":
                    SudokuMatrix.VisibleCnt = 42;
                    break;
                case "MBeginners":
                    SudokuMatrix.VisibleCnt = 38;
                    break;
                case "MEasy":
                    SudokuMatrix.VisibleCnt = 34;
                    break;
                case "MMedium":
                    SudokuMatrix.VisibleCnt = 30;
                    break;
                case "MHard":
                    SudokuMatrix.VisibleCnt = 27;
                    break;
                case "MTough":
                    SudokuMatrix.VisibleCnt = 12;
                    break;
            }
        }
        private void Level_Click(object sender, RoutedEventArgs e)
        {
            // The clicked item's Name must match one of the SetLevel cases to change the level.
            MenuItem mi = sender as MenuItem;
            SetLevel(mi.Name);
        }


        /// <summary>
        /// Does nothing unless showErrorFlag is set at layer 1, cell (0,0); a game generated by
        /// MakeNewGame or a next-step move sets it.
        /// </summary>
        private void MShowErrors_Click(object sender, RoutedEventArgs e)
        {
            if ((sm.matrix[1, 0, 0].s & TFlags.showErrorFlag) != 0)
            {
                for (int x = 0; x < SudokuMatrix.HSize; x++)
                {
                    for (int y = 0; y < SudokuMatrix.vSize; y++)
                    {
                        // Empty cells are skipped; for example a user 5 where the solution is 3
                        // turns SkyBlue, and a matching entry gets its normal background back.
                        if (sm.GetUserNr(x, y) != 0)
                        {
                            if (sm.GetUserNr(x, y) != sm.GetSudokuNr(x, y))
                            {
                                LabArea[x, y].Background = ErrorColor;
                            }
                            else
                            {
                                LabArea[x, y].Background = PlayFieldColor;
                            }
                        }
                    }
                }
            }
        }

        private void MNextStep_Click(object sender, RoutedEventArgs e)
        {
            // Leaving input mode first turns the typed digits into givens before the solver runs.
            if (InputMode) SwitchInputMode();


            // OneStepMode is switched on only around this single RunSolution call.
            sm.OneStepMode = true;
            sm.InitSolution(ref sm);

            SudokuMatrix.RunSolution(ref sm, false);

            sm.OneStepMode = false;

            sm.matrix[1, 0, 0].s |= TFlags.showErrorFlag;

            // Redraws user and given numbers before painting the new step, so the green digit is
            // not overwritten.
            ShowUserNumbers();
            ShowVisibleNumbers();

            LabArea[SudokuMatrix.OneStepX, SudokuMatrix.OneStepY].FontSize = LabelFontSize;
            LabArea[SudokuMatrix.OneStepX, SudokuMatrix.OneStepY].Foreground = new SolidColorBrush(Colors.Green);
            // Shows the step found by the solver in green, using the same '0'-based character
            // arithmetic as PrintDigit.
            LabArea[SudokuMatrix.OneStepX, SudokuMatrix.OneStepY].Content = (char)(SudokuMatrix.OneStepVal + 0x30);

        }

        private void MSolution_Click(object sender, RoutedEventArgs e)
        {
            Question InputMsg = new Question("Show complete solution?", "", this);
            InputMsg.ShowDialog();
            // Runs only if the confirmation dialog returns a positive result.
            if (InputMsg.Result > 0)
            {
                if (InputMode) SwitchInputMode();
                SolutionMode = true;
                sm.InitSolution(ref sm);
                int errorCnt = 0;
                // errorCnt grows only when RunSolution returns 0, so the loop ends after 20 such
                // returns or when a positive status other than 4 shows the error dialog.
                while (errorCnt < 20)
                {
                    ShowUserNumbers();
                    if (SudokuMatrix.RunSolution(ref sm,true) == 0)
                    {
                        errorCnt++;

                        int vi, vj, vx, vy;
                        vi = vj = vx = vy = 0;

                        SolutionMode = false;
                        ShowUserNumbers();
                        ShowVisibleNumbers();

                        // TestGame reports through vx and vy which cell failed its check.
                        int gameStatus = SudokuMatrix.TestGame(sm, ref vi, ref vj, ref vx, ref vy);
                        if (gameStatus > 0)
                        {
                            if (gameStatus == 4)
                            {
                                ShowUserNumbers();
                                ShowVisibleNumbers();
                            }
                            else
                            {
                                // Shows the failing position as 1-based numbers; for example vx =
                                // 2 and vy = 4 read as "Line: 5, Column : 3".
                                Question InputMsg2 = new Question("Solution Error", "Line: " + ((char)(vy + 1 + 0x30)).ToString() + ", Column : " + ((char)(vx + 1 + 0x30)).ToString(), this);
                                InputMsg2.ShowDialog();
                                return;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Only these six headers are translated; other menu text keeps its XAML content.
        /// </summary>
        private void MLangEnglish_Click(object sender, RoutedEventArgs e)
        {
            MGame.Header = "Game";
            MNewGame.Header = "New Game";
            MSettings.Header = "Settings";
            MLanguage.Header = "Language";
            MLangEnglish.Header = "English";
            MLangGerman.Header = "German";
        }

        private void MLangGerman_Click(object sender, RoutedEventArgs e)
        {
            MGame.Header = "Spiel";
            MNewGame.Header = "Neues Spiel";
            MSettings.Header = "Einstellungen";
            MLanguage.Header = "Sprache";
            MLangEnglish.Header = "Englisch";
            MLangGerman.Header = "Deutsch";
        }



        private void MManualEnglish_Click(object sender, RoutedEventArgs e)
        {
            // With the default shell execution, Process.Start opens the address in the default
            // browser.
            Process.Start("https://www.alvadex-software.example/en/sudoku/manual/");
        }

        private void MManualGerman_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.alvadex-software.example/de/sudoku/manual/");
        }

        private void MAbout_Click(object sender, RoutedEventArgs e)
        {
            Question InputMsg = new Question("AlvaDex Sudoku Version 2.0", "AlvaDex® Software 2018, Freeware", this);
            InputMsg.ShowDialog();
        }


        /// <summary>
        /// Forwards left-clicks only, passing null because the handler does not read its arguments.
        /// </summary>
        private void BtnShowError_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) MShowErrors_Click(null, null);
        }


        private void BtnNextStep_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) MNextStep_Click(null, null);
        }

        private void BtnSolution_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) MSolution_Click(null, null);
        }



        /// <summary>
        /// Ignores clicks outside the grid. Clear mode or a right-click clears the cell, and givens
        /// with VisibleFlag never change. Otherwise the click writes either a full digit or a memo,
        /// depending on MemoInputMode.
        /// </summary>
        private void LabPlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            byte x = 0;
            byte y = 0;
            if (FindLabel(sender, ref x, ref y) == false) return;

            if (ClearMode || e.RightButton == MouseButtonState.Pressed)
            {
                ClearLabel(sender as Label);
            }
            else
            {
                Label label = LabArea[x, y];

                if ((sm.matrix[1, x, y].s & TFlags.VisibleFlag) == 0)
                {
                    if (!MemoInputMode)
                    {
                        label.HorizontalAlignment = HorizontalAlignment.Stretch;
                        label.Foreground = PlayBrush;
                        label.FontSize = LabelFontSize;
                        label.HorizontalContentAlignment = HorizontalAlignment.Center;
                        label.VerticalContentAlignment = VerticalAlignment.Center;
                        label.Content = ActiveNumber.ToString();
                        // Clearing Tag marks the cell as a full digit, so SetFontSize keeps the
                        // large font.
                        label.Tag = null;

                        // In input mode the digit becomes both the puzzle number and the user
                        // number, so leaving input mode can turn it into a given.
                        if (InputMode) //  Eingabe einer neuen Aufgabe
                        {
                            sm.SetSudokuNumber((byte)ActiveNumber, x, y);
                            sm.SetUserNumber((byte)ActiveNumber, x, y);
                        }
                        else
                        {
                            // A cell with no solution digit takes the player's digit as its
                            // solution number; otherwise only the user number changes.
                            if (sm.GetSudokuNr(x, y) == 0)
                            {
                                sm.SetSudokuNumber((byte)ActiveNumber, x, y);
                            }
                            sm.SetUserNumber((byte)ActiveNumber, x, y);
                        }

                        // Passes the new digit and its position to the model after it is stored.
                        sm.LockArray(ActiveNumber, x, y);
                    }
                    else
                    {
                        // Memos go only into cells without a user number.
                        if (sm.GetUserNr(x, y) == 0)
                        {
                            // The cast expects string content, as ClearScreenMatrix and earlier
                            // play or memo clicks leave it. Digits are appended while fewer than
                            // three are present, so "" becomes "4", then "47", then "479", and a
                            // fourth click is ignored.
                            if (((string)label.Content).Length < 3) label.Content += ActiveNumber.ToString();

                            label.HorizontalContentAlignment = HorizontalAlignment.Left;
                            label.VerticalContentAlignment = VerticalAlignment.Bottom;
                            label.Foreground = MemoActivColor;
                            label.FontSize = MemoFontSize;
                            // The "Memo" tag keeps the small font on later resizes.
                            label.Tag = "Memo";
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Any failure, such as a network error or an unparsable reply, is swallowed, so the game
        /// runs normally without a version check.
        /// </summary>
        private void CheckVersion()
        {
            try
            {
                string result;
                string url = "https://www.alvadex-software.example/download/version_sudoku.html";
                using (WebClient wc = new WebClient())
                {
                    // The User-Agent header sends this program's version and the OS version
                    // string.
                    wc.Headers.Add("User-Agent", " " + version.ToString() + " (Rev. 6; " + osInfo.VersionString + "; )");
                    result = wc.DownloadString(url);
                }
                // For example, a local 2.0.0 against a reply of "2.1" compares as lower and shows
                // the prompt; an equal or older reply shows nothing.
                if (version.CompareTo(Version.Parse(result)) < 0)
                {
                    ShowUpdateMessage(result);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens the download page only when the dialog returns a positive result.
        /// </summary>
        private void ShowUpdateMessage(string s)
        {
            Question InputMsg = new Question("Sudoku update to version " + s , "Download from alvadex-software.example?", this);
            InputMsg.TextBlock1.FontSize = 13;
            InputMsg.TextBlock2.FontSize = 13;
            InputMsg.ShowDialog();
            if (InputMsg.Result > 0)
            {
                Process.Start("https://www.alvadex-software.example/en/sudoku/");
            }
        }
    }
}
