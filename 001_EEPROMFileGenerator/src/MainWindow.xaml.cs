/*
 * Builds EEPROM content as blocks of 16-byte rows and saves it as a text file. Each block is a
 * list of MemoryDataStruct rows in the static memData, kept at the same index as its summary line
 * "0xSTART~0xEND: description" in List_Data; adding, importing, deleting, generating and grid
 * display all depend on that pairing. Blocks come from the Add button, filled with a repeated
 * initial value, or from parsing a text file. Selecting a summary line binds its rows to
 * DgEEPROMData, where TextBox_TextChanged and the Ctrl+V handler edit the byte strings in place.
 * Generating writes every block in the same format the importer reads.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace EEPROMFileGenerator
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Blocks of rows; index i pairs with List_Data.Items[i], so both collections must gain and
        /// lose entries together.
        /// </summary>
        public static List<List<MemoryDataStruct>> memData = new List<List<MemoryDataStruct>>();
        /// <summary>
        /// The block being built by the Add button or by the importer before it is appended to
        /// memData.
        /// </summary>
        public static List<MemoryDataStruct> tempData = new List<MemoryDataStruct>();
        /// <summary>
        /// Last accepted text of the cell being edited; TextBox_TextChanged reverts to it when an
        /// edit is rejected.
        /// </summary>
        String preCellValue = "";
        /// <summary>
        /// Scratch buffer for one row's sixteen byte strings, reused for every row.
        /// MemoryDataStruct copies it into a new array, so rows do not share it.
        /// </summary>
        String[] strData = new string[16];
        int preCellSelectStart;
        Brush defaultBackground = Brushes.Transparent;

        /// <summary>
        /// Set just before the handler assigns TextBox.Text itself, so the TextChanged raised by
        /// that assignment is skipped once instead of being validated again.
        /// </summary>
        bool textChangeFlag; 

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Empties the summary list and the block data together so their indexes stay paired.
        /// </summary>
        private void Clear()
        {
            this.List_Data.Items.Clear();
            memData.Clear();
        }

        private void Btn_AddData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //Check input format
                if (!IsHexString(this.TB_StartAddress.Text))
                {
                    MessageBox.Show("Start Address abnormal, please enter hex");
                    return;
                }
                // Parsed here only to test alignment. A value beyond int range makes Convert
                // throw, and the empty catch swallows it, so nothing is added.
                if ((Convert.ToInt32(this.TB_StartAddress.Text, 16) % 16) != 0)
                {
                    MessageBox.Show("Start Address must be a multiple of 0x10");
                    return;
                }
                if (!IsHexString(this.TB_DataSize.Text))
                {
                    MessageBox.Show("Data Size abnormal, please enter hex");
                    return;
                }
                if ((Convert.ToInt32(this.TB_DataSize.Text, 16) % 16) != 0)
                {
                    MessageBox.Show("Data Size must be a multiple of 0x10");
                    return;
                }
                if (!IsHexString(this.TB_InitialValue.Text))
                {
                    MessageBox.Show("Initial Value abnormal, please enter hex");
                    return;
                }

                //Get input data
                int startAddr = Convert.ToInt32(this.TB_StartAddress.Text, 16);
                int dataSize = Convert.ToInt32(this.TB_DataSize.Text, 16);
                string initData = this.TB_InitialValue.Text.ToUpper();
                // Repeats the initial value until it covers at least 32 hex digits, one row, and
                // only the first 32 are used. Example: "A5" becomes "A5" sixteen times, while
                // "ABC" grows to 33 characters and gives the bytes AB, CA, BC, AB and so on.
                while (initData.Length < 32)
                {
                    initData += this.TB_InitialValue.Text.ToUpper();
                }

                if (dataSize == 0)
                {
                    MessageBox.Show("Data size cannot be 0");
                    return;
                }
                if ((dataSize % 16) != 0)
                {
                    MessageBox.Show("Data Size must be a multiple of 0x10");
                    return;
                }
                
                //Check address overlap
                for (int i = 0; i < memData.Count; i++)
                {
                    if (startAddr >= memData[i][0].Address || (startAddr + dataSize) > memData[i][0].Address)
                    {
                        if (startAddr < (memData[i][memData[i].Count - 1].Address + 16) || (startAddr + dataSize) <= (memData[i][memData[i].Count - 1].Address + 16))
                        {
                            MessageBox.Show("Address ranges overlap, please check again");
                            return;
                        }
                    }
                }

                tempData = new List<MemoryDataStruct>();
                // Builds one row per 16 bytes, each starting 16 addresses after the previous one,
                // and every row gets the same sixteen bytes from initData.
                for (int i = 0; i < dataSize; i += 16) //Generate every 16 byte 
                {
                    for (int j = 0; j < 16; j++) //Split 2 bytes for array
                    {
                        strData[j] = initData.Substring(j * 2, 2);
                    }
                    tempData.Add(new MemoryDataStruct(startAddr + i, strData)); //Template (Address, Data[16])
                }
                memData.Add(tempData);

                // Colons are removed from the description because Generate and the importer split
                // on ':' and keep only the part after the first one. Example: start 0x100 with
                // size 0x40 gives "0x0100~0x013F: name".
                string data = "0x" + startAddr.ToString("X4") + "~0x" + (startAddr + dataSize - 1).ToString("X4") + ": " + this.TB_Description.Text.Replace(":", ""); //Address~Address:Description
                this.List_Data.Items.Add(data);
            }
            catch
            {

            }
        }

        private void Btn_DeleteData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // memData is removed first, using the index read before either removal, because
                // removing the selected list item changes SelectedIndex.
                if (this.List_Data.SelectedIndex >= 0)
                {
                    memData.RemoveAt(this.List_Data.SelectedIndex);
                    this.List_Data.Items.RemoveAt(this.List_Data.SelectedIndex);
                }
            }
            catch
            {

            }
        }

        private void Btn_ImportFromFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //Open a file
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "EEPROM Files |*.txt"; //File Filter
                // Clear runs only after a file is chosen, so cancelling the dialog keeps the
                // current blocks.
                if (dlg.ShowDialog() == true)
                {
                    Clear();
                    //Read all string of file
                    StreamReader sr = new StreamReader(dlg.FileName);
                    String data = sr.ReadToEnd();
                    sr.Close();

                    StringReader sread = new StringReader(data + "\n\n");
                    // Rows that appear before any '#' header are numbered from address 0 with an
                    // empty description.
                    int startAddr = 0;
                    String description = "";
                    tempData = new List<MemoryDataStruct>();
                    // Lines starting with '#' but not ten hashes set the next row address and
                    // description; every other non-blank line must hold 16 hex bytes and becomes
                    // one row.
                    while (sread.Peek() >= 0)
                    {
                        //Read one line and trim string begin/end
                        string line = sread.ReadLine().Trim();
                        // Both the hash separator and a blank line end a block; the blank line added
                        // after the file's text flushes the last block when the file has no
                        // closing separator.
                        if (line.StartsWith("##########") || line.Replace(" ", "") == "") //Identify section
                        {
                            if (tempData.Count != 0) //Write one set list into list box
                            {
                                //Set list box data
                                string _data = "0x" + tempData[0].Address.ToString("X4") + "~0x" + (tempData[tempData.Count - 1].Address + 15).ToString("X4") + ": " + description;
                                this.List_Data.Items.Add(_data);
                                memData.Add(tempData);
                                tempData = new List<MemoryDataStruct>();
                            }
                            continue;
                        }
                        else if (line.StartsWith("#")) //Identify descriotion and address
                        {
                            //Get address
                            string addrStr = line.Split(':')[0].Replace(" ", "").Replace("#", "").Replace("0x", "").Trim();
                            //Get description
                            try
                            {
                                description = line.Split(':')[1].Trim();
                            }
                            catch
                            {
                                description = "";
                            }
                            //Check "addrStr" hex data format
                            if (!IsHexString(addrStr))
                            {
                                // Any malformed line clears everything loaded so far, so a failed
                                // import leaves no partial blocks behind.
                                Clear();
                                MessageBox.Show("File content abnormal, please check again");
                                return;
                            }

                            startAddr = Convert.ToInt32(addrStr, 16); //Complete Address
                            tempData = new List<MemoryDataStruct>();
                            continue;
                        }
                        else
                        {
                            //Clear all spaces
                            string dataStr = line.Replace(" ", "");
                            //Check "dataStr" hex data format
                            if (!IsHexString(dataStr))
                            {
                                Clear();
                                MessageBox.Show("File content abnormal, please check again");
                                return;
                            }
                            //Check data length
                            if (dataStr.Length != 32) //1Byte: 2 Ex:10 ; 16Byte: 2*16 Ex:00000102030405060708090A0B0C0D0E 
                            {
                                Clear();
                                MessageBox.Show("File content abnormal, please check again");
                                return;
                            }
                            //Store data
                            for (int i = 0; i < 16; i++)
                            {
                                //Merge the dataStr split to strData[i]
                                strData[i] = dataStr.Substring(i * 2, 2);
                            }
                            tempData.Add(new MemoryDataStruct(startAddr, strData)); //Store format = (address, data[])
                            // Each data line advances the address by 16, so rows stay contiguous
                            // from the header address.
                            startAddr += 16;
                        }
                    }
                }
            }
            catch
            {
                // Read errors, or an address too large for int, end here with the same clearing
                // and message as a format error.
                Clear();
                MessageBox.Show("File content abnormal, please check again");
            }

        }

        private void List_Data_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Assigning null first forces a rebind even when the same list is assigned again.
                // With no selection, index -1 throws, and the empty catch leaves the grid unbound.
                DgEEPROMData.ItemsSource = null;
                DgEEPROMData.ItemsSource = memData[List_Data.SelectedIndex];
            }
            catch
            {

            }
        }

        private void Btn_Generate_Click(object sender, RoutedEventArgs e)
        {
            if (this.List_Data.Items.Count <= 0)
                return;

            //Check if there is any list fromat of data (2byte) is incorrect
            if (!CheckAllDataFormat())
            {
                MessageBox.Show("Data format abnormal, please check again");
                return;
            }

             //Save as .txt file
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "EERPOM Txt|*.txt"; //type filter

            if (dlg.ShowDialog() == true)
            {
                string generateStr = ""; //The file content

                // Relies on List_Data.Items[i] describing memData[i]. The header comes from the
                // summary text, so it carries the "0x"-prefixed start address, and the description
                // keeps its leading space, which the importer trims.
                for (int i = 0; i < this.List_Data.Items.Count; i++) //Write all of sections into the file content
                {
                    //add a string into generateStr string
                    string[] _Str = this.List_Data.Items[i].ToString().Split(':'); 
                    generateStr += "###############################################\r\n";
                    generateStr += "# " + _Str[0].Split('~')[0].PadLeft(4, '0') + ": " + _Str[1] + "\r\n";
                    generateStr += "###############################################\r\n";

                    for (int j = 0; j < memData[i].Count; j++)
                    {
                        // Writes the sixteen byte strings separated by single spaces, with CRLF
                        // after the sixteenth, which is the 32-digit row the importer expects once
                        // spaces are removed.
                        for (int k = 0; k < 16; k++)
                        {
                            generateStr += memData[i][j].Data[k];

                            if (k == 15) //Write and next
                                generateStr += "\r\n";
                            else //Insert a space
                                generateStr += " ";
                        }
                    }
                }
                // The closing separator lets the importer flush the last block.
                generateStr += "###############################################\r\n"; //Last line
               
                //Write the file into selected folder
                StreamWriter sw = new StreamWriter(dlg.FileName);
                sw.Write(generateStr);
                sw.Close();
            }
        }

        private void DgEEPROMData_CurrentCellChanged(object sender, EventArgs e)
        {
            try
            {
                if (this.DgEEPROMData.CurrentColumn != null)
                {
                    // Display column k+1 shows Data[k], so display column 0 is not a data byte;
                    // choosing it throws, and preCellValue falls back to empty.
                    int colIndex = this.DgEEPROMData.CurrentColumn.DisplayIndex;
                    preCellValue = ((MemoryDataStruct)this.DgEEPROMData.CurrentCell.Item).Data[colIndex - 1].ToString();
                }
                else
                {
                    preCellValue = "";
                }
            }
            catch
            {
                preCellValue = "";
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (textChangeFlag)
            {
                textChangeFlag = false;
                return;
            }

            //保存目前下標
            preCellSelectStart = ((TextBox)sender).SelectionStart;

            //Check input string format
            if (((TextBox)sender).Text != "" && !IsHexString(((TextBox)sender).Text))
            {
                //Set flag
                textChangeFlag = true;
                //Correct the text
                ((TextBox)sender).Text = preCellValue;
                //Correct the cursor as editing text position
                ((TextBox)sender).SelectionStart = (preCellSelectStart < 1) ? 0 : preCellSelectStart - 1;
                return;
            }
            else if (((TextBox)sender).Text.Length > 2)
            {
                //Set flag
                textChangeFlag = true;
                //Correct the text
                ((TextBox)sender).Text = preCellValue;
                //Set cursor position
                ((TextBox)sender).SelectionStart = (preCellSelectStart < 1) ? 0 : preCellSelectStart - 1;
                return;
            }           
            else if (((TextBox)sender).Text != ((TextBox)sender).Text.ToUpper())
            {
                //Set flag
                textChangeFlag = true;
                //轉為大寫
                ((TextBox)sender).Text = ((TextBox)sender).Text.ToUpper();
                //Stay the cursor if capital letter change
                ((TextBox)sender).SelectionStart = preCellSelectStart;
            }
            // Reached only for accepted edits, since both rejection branches return earlier, so
            // preCellValue always holds the last valid text.
            preCellValue = ((TextBox)sender).Text;
            preCellSelectStart = ((TextBox)sender).SelectionStart;
        }

        private void DgEEPROMData_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.V && ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                try
                {
                    string setData = "";
                    // All spaces, tabs and line breaks are removed, so a copied block of several
                    // rows becomes one run of hex digits.
                    string readBuff = ((Clipboard.GetText()).Replace(" ", "").Replace("\t", "").Replace("\r", "").Replace("\n", "")).ToUpper();

                    // curCol is a display index; the byte written for it is Data[curCol - 1].
                    int curCol = this.DgEEPROMData.CurrentColumn.DisplayIndex;
                    int curRow = this.DgEEPROMData.Items.IndexOf(this.DgEEPROMData.CurrentItem);
                    int _curCol = curCol;
                    int _curRow = curRow;
                    if (IsHexString(readBuff))
                    {
                        // While a cell is being edited, the clipboard text replaces the editor's
                        // selection, and the whole resulting text is spread from this cell onward;
                        // otherwise only the clipboard text is spread.
                        if (DgEEPROMData.GetCell(curRow, curCol).IsEditing)
                        {
                            string curCellText = ((TextBox)DgEEPROMData.GetCell(curRow, curCol).Content).Text;
                            int cursorIndex = ((TextBox)DgEEPROMData.GetCell(curRow, curCol).Content).SelectionStart;
                            int cursorLength = ((TextBox)DgEEPROMData.GetCell(curRow, curCol).Content).SelectionLength;
                            setData = curCellText.Remove(cursorIndex, cursorLength);
                            setData = setData.Insert(cursorIndex, readBuff);
                        }
                        else
                        {
                            setData = readBuff;
                        }

                        // Writes two characters per cell, moving right through columns 1 to 16 and
                        // then to column 1 of the next row, and stops at the grid's last row.
                        // Example: "010203" pasted at row 0, column 15 sets columns 15 and 16 to
                        // "01" and "02" and row 1, column 1 to "03"; an odd length leaves a
                        // one-character cell.
                        for (int i = 0; i < setData.Length; i += 2)
                        {
                            int len = (setData.Length - i) >= 2 ? 2 : (setData.Length - i);
                            memData[this.List_Data.SelectedIndex][curRow].Data[curCol - 1] = setData.Substring(i, len);
                            //address [0]~[15] (curCol original 1)
                            if (curCol < 16)
                            {
                                curCol++;
                            }
                            else
                            {
                                if (curRow >= this.DgEEPROMData.Items.Count - 1)
                                    break;
                                else
                                {
                                    curRow += 1;
                                    curCol = 1;
                                }

                            }
                        }
                        //Refresh DG
                        this.DgEEPROMData.ItemsSource = null;
                        this.DgEEPROMData.ItemsSource = memData[this.List_Data.SelectedIndex];
                        DgEEPROMData.GetCell(_curRow, _curCol).IsSelected = true;
                        DgEEPROMData.GetCell(_curRow, _curCol).Focus();
                        //Mark cells that do not hold two characters
                        DgEEPROM_CheckCellFormat();
                    }
                }
                catch
                {

                }
            }
        }

        private void DgEEPROM_CheckCellFormat()
        {
            try
            {
                // The position is read before the rebinding below replaces the grid's items, then
                // used afterwards to reselect the cell.
                int curCol = this.DgEEPROMData.CurrentColumn.DisplayIndex;
                int curRow = this.DgEEPROMData.Items.IndexOf(this.DgEEPROMData.CurrentItem);
                //Refresh DG
                this.DgEEPROMData.ItemsSource = null;
                this.DgEEPROMData.ItemsSource = memData[this.List_Data.SelectedIndex];

                for (int i = 0; i < memData[this.List_Data.SelectedIndex].Count; i++)
                {
                    for (int j = 0; j < 16; j++)
                    {
                        // Column j + 1 shows Data[j]; only length is tested, so any cell that is
                        // not exactly two characters turns red.
                        if (memData[this.List_Data.SelectedIndex][i].Data[j].Length != 2)
                            DgEEPROMData.GetCell(i, j + 1).Background = Brushes.Red;
                    }
                }
                DgEEPROMData.GetCell(curRow, curCol).IsSelected = true;
                DgEEPROMData.GetCell(curRow, curCol).Focus();
            }
            catch
            {

            }
        }

        private bool CheckAllDataFormat()
        {
            for (int i = 0; i < memData.Count; i++)
            {
                for (int j = 0; j < memData[i].Count; j++)
                {
                    for (int k = 0; k < 16; k++)
                    {
                        // Any block, not only the selected one, with a byte string other than two
                        // characters fails the check.
                        if (memData[i][j].Data[k].Length != 2)
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checkk the string is hex
        /// </summary>
        /// <param name="testStr"></param>
        /// <returns></returns>
        public static bool IsHexString(String testStr)
        {
            // The whole string must be one or more hex digits with no prefix or spaces: "1F"
            // passes, while "", "0x1F" and "1F 20" fail.
            return Regex.IsMatch(testStr, @"\A\b[0-9a-fA-F]+\b\Z");
        }

        /// <summary>
        /// String to byte[]
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] GetByteArray(String hex)
        {
            // Pairs characters by index / 2 and parses each pair as hex, so "0A1F" gives { 0x0A,
            // 0x1F }. An odd trailing character is parsed alone, so "0A1" gives { 0x0A, 0x01 }.
            return Enumerable.Range(0, hex.Length)
                .Select(x => new { c = hex[x], index = x })
                .GroupBy(x => x.index / 2)
                .Select(group => group.Select(elem => elem.c))
                .Select(chars => Convert.ToByte(new string(chars.ToArray()), 16))
                .ToArray();
        }
    }
}
