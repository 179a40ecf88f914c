/*
 * A small window that reports its outcome through Result and opens at the parent's point (60, 60),
 * converted to screen coordinates. The base window reads an unsigned number on OK. Question hides
 * the text box, shows one or two lines of text and makes OK set Result to 1. Cancel sets Result to
 * 0 in both.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace Sudoku
{
    /// <summary>
    /// Interaction logic for Requester.xaml
    /// </summary>
    public partial class Requester : Window
    {
        public static double TextSize { get; set; } = 16;

        public Requester(UIElement parent)
        {
            InitializeComponent();
            // PointToScreen turns the point (60, 60), relative to the parent, into screen
            // coordinates, so the window opens offset from the parent wherever the parent sits.
            Point p = parent.PointToScreen(new Point(60, 60));
            this.Left = p.X;
            this.Top  = p.Y;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = 0;
            Close();
        }

        protected virtual void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try 
            {
                // Convert.ToUInt32 throws on empty, non-numeric, negative or too-large text. The
                // catch then keeps the window open and shows a message in the box.
                Result = Convert.ToUInt32(TextBoxInput.Text);
                Close();
            }
            catch (Exception) 
            {
                TextBoxInput.Text = "Invalid input";
                System.Console.Beep();
            }
        }
        public UInt32 Result { get; protected set; }
    }

    public class Question : Requester
    {
        public Question(string text1, string text2, UIElement parent) : base(parent)
        {
            base.TextBoxInput.Visibility = Visibility.Collapsed;
            base.TextBoxInput.Height     = 0;

            base.TextBlock1.Text = text1;
            if (text2 == "")
            {
                base.TextBlock2.Visibility = Visibility.Collapsed;
            }
            else
            {
                base.TextBlock2.Text        = text2;
                base.TextBlock2.FontSize    = base.TextBlock1.FontSize;
            }
        }

        protected override void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Result = 1;
            Close();
        }
    }
}
