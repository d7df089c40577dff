/*
 * Sends a text file over a DeviceConnection and paces the transfer by the device's echo. Send
 * reads the file into lines, joins them with carriage returns and can strip parenthesised
 * comments. It then writes either one character or one whitespace-delimited chunk.
 * CharacterReceivedEvent, called back by the connection, writes the next piece once the expected
 * echo arrives, and Finished unhooks both handlers and raises FinishedSendingTextFileEvent. A
 * thread pool timer checks every 200 ms and raises the timeout event when no matching echo has
 * come for more than 5 seconds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;

namespace _cynoza
{
    /// <summary>
    /// Utility class for sending text file contents via Serial port - one character at a time.
    /// 
    /// It waits for back echos of what is sent before sending the next character.
    /// </summary>
    public class TextFileSender
    {
        public delegate void ErrorSendingTextFile(string pError);
        public delegate void TimeoutSendingTextFile(FileInfo pFile);
        public delegate void FinishedSendingTextFile(FileInfo pFile);
        public delegate void SendTextFile(FileInfo pFile);

        public event TextFileSender.SendTextFile SendTextFileEvent;
        public event TextFileSender.FinishedSendingTextFile FinishedSendingTextFileEvent;
        public event TextFileSender.TimeoutSendingTextFile TimeoutSendingTextFileEvent;
        public event TextFileSender.ErrorSendingTextFile ErrorSendingTextFileEvent;

        #region data
        private List<string> mLines = new List<string>();
        private List<string> mChunks = new List<string>();

        private DeviceConnection mDeviceConnection;
        private FileInfo mFile;
        /// <summary>
        /// True from the start of a send that has text until Finished. Both receive paths do
        /// nothing while it is false.
        /// </summary>
        private bool mSending;
        private string mText;
        /// <summary>
        /// Position in mTextChars of the next character awaiting its echo; only character mode
        /// advances it.
        /// </summary>
        private int mTextIndex;
        private char[] mTextChars;
        private Timer mTimeoutTimer;
        /// <summary>
        /// Refreshed on each matching echo; TimeoutTextFile measures the 5 second limit from it.
        /// </summary>
        private DateTime mLastEchoReceived;

        private int mChunkIndex;
        private string mCurrentChunk;
        private bool mSendByCharacter;
        private bool mSendByChunk;

        #endregion

        #region Public interface

        public void Send(FileInfo pFileInfo, string pName, DeviceConnection pConnection)
        {
            Send(pFileInfo,pName, pConnection, 1, false, true);
        }

        /// <summary>
        /// Any pChunkSize other than 1 selects chunk mode; the number itself sets no chunk length.
        /// </summary>
        public void Send(FileInfo pFile, string pName, DeviceConnection pConnection, int pChunkSize, bool pSkipComments, bool pFilterEofChar)
        {
            mDeviceConnection = pConnection;
            mFile = pFile;

            mTextIndex = 0;

            mChunks.Clear();

            mDeviceConnection.Purge();

            // Cleared before the file is read, so any handler still hooked from an earlier send
            // ignores echoes until the new text is ready.
            mSending = false;

            CreateLines(pFile);

            if (mLines.Count > 0)
            {
                // The handlers are hooked only when there is something to send, so an empty or
                // unreadable file leaves none behind.
                mDeviceConnection.DeviceDisconnectedEvent += new DeviceConnection.DeviceDisconnected(DeviceDisconnectedEvent);
                mDeviceConnection.CharacterReceivedEvent += new DeviceConnection.CharacterReceived(CharacterReceivedEvent);

                mTimeoutTimer = new Timer(TimeoutTextFile, null, 200, 200);
                mLastEchoReceived = System.DateTime.Now;

                mSending = true;

                mText = "";
                // Each line gets a trailing carriage return. For example, lines "G1", "" and "X"
                // give "G1\r\rX\r".
                foreach (string s in mLines)
                {
                    if (s.Length == 0)
                    {
                        mText += "\r";
                    }
                    else
                    {
                        mText = mText + s + "\r";
                    }
                }

                if (pChunkSize == 1)
                {
                    if (pSkipComments)
                    {
                        mText = FilterComments(mText);
                    }

                    mTextIndex = 0;

                    // The extra carriage return means the text in the example above ends in
                    // "X\r\r". The send finishes only after both carriage returns are echoed.
                    mText += "\r";

                    mTextChars = mText.ToCharArray();

                    mSendByCharacter = true;
                    mSendByChunk = false;

                    // Only the first character is written here; CharacterReceivedEvent writes each
                    // later one after the previous echo.
                    mDeviceConnection.Write(mText.Substring(mTextIndex, 1));
                }
                else
                {
                    // Comments are taken out before the text is cut, so one that follows a word
                    // directly is not sent inside that word's chunk.
                    CreateChunks(pSkipComments ? FilterComments(mText) : mText, mChunks);

                    if (pSkipComments)
                    {
                        List<string> chunksNoComments = new List<string>();

                        foreach (string chunk in mChunks)
                        {
                            // Drops any chunk starting with "(", the form CreateChunks gives a
                            // parenthesised comment.
                            if (chunk[0] != '(')
                            {
                                chunksNoComments.Add(chunk);
                            }
                        }

                        mChunks = chunksNoComments;
                    }

                    mTextIndex = 0;
                    mChunkIndex = 0;

                    mSendByCharacter = false;
                    mSendByChunk = true;

                    // Chunk 0 is written now; SendNextChunk moves on once its last character is
                    // echoed.
                    mCurrentChunk = mChunks[0];

                    mDeviceConnection.Write(mCurrentChunk);
                }
            }
        }

        /// <summary>
        /// Splits text into word chunks and separator chunks. A single space or a carriage return
        /// becomes its own chunk, added after the word before it. A "(" starts a chunk that runs to
        /// the next ")" and includes any word characters collected before it. Example: "G1  X\r"
        /// gives "G1", " ", " X", "\r". A space right after another space does not split, so it
        /// stays at the front of the next word. Text after the last break is never added; Send's
        /// joined text ends in a carriage return, which flushes the final word.
        /// </summary>
        private static void CreateChunks(string pText, ICollection<string> pChunks)
        {
            bool comment = false;

            StringBuilder curChunk = new StringBuilder();

            // Precondition: pText must not be empty, because its first character seeds lastChar.
            char lastChar = pText[0];

            foreach (char c in pText)
            {
                curChunk.Append(c);

                if (c == '(')
                {
                    comment = true;
                }

                if (comment && c == ')')
                {
                    pChunks.Add(curChunk.ToString());
                    curChunk = new StringBuilder();
                    comment = false;
                }
                else if (!comment)
                {
                    // break on white space

                    if ((c == ' ' && lastChar != ' ') ||
                            c == '\r')
                    {
                        // The separator was appended above; it is removed again so the word chunk
                        // holds only the word.
                        curChunk.Remove(curChunk.Length - 1, 1);

                        if (curChunk.Length > 0)
                        {
                            pChunks.Add(curChunk.ToString());
                        }

                        lastChar = c;

                        pChunks.Add(c.ToString());

                        curChunk = new StringBuilder();
                    }
                    else
                    {
                        lastChar = c;
                    }
                }
            }
        }


        /// <summary>
        /// Drops everything from a "(" through the next ")", brackets included, so "G1 (x) Y"
        /// becomes "G1  Y". Brackets do not nest: in "(a(b)c)" the first ")" closes the comment and
        /// "c)" is kept. An unclosed "(" drops the rest of the text.
        /// </summary>
        private static string FilterComments(IEnumerable<char> pText)
        {
            string text = "";

            bool comment = false;
            bool gotComment = false;

            foreach (char c in pText)
            {
                if (!comment && c.ToString() == "(")
                {
                    comment = true;
                    gotComment = true;
                }
                else if (comment && c.ToString() == ")")
                {
                    comment = false;
                    gotComment = false;
                }
                else if (!gotComment)
                {
                    text = text + c;
                }

            }
            return text;
        }

        #endregion

        #region public properties

        public string Text
        {
            get { return mText; }
        }

        /// <summary>
        /// Counts echoed characters in character mode; it stays 0 in chunk mode.
        /// </summary>
        public int CharIndex
        {
            get { return mTextIndex; }
        }

        /// <summary>
        /// Stops the timeout timer and unhooks both handlers, but leaves mSending set and raises
        /// none of this class's events.
        /// </summary>
        public void DeviceDisconnectedEvent(Device pDevice)
        {
            if (mSending)
            {
                mDeviceConnection.DeviceDisconnectedEvent -= new DeviceConnection.DeviceDisconnected(DeviceDisconnectedEvent);
                mDeviceConnection.CharacterReceivedEvent -= new DeviceConnection.CharacterReceived(CharacterReceivedEvent);
                mTimeoutTimer.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// ReadLine splits on "\r\n", "\n" or "\r" and strips them, so the file's own line endings
        /// never reach the device. A file that cannot be opened throws here, before any handler is
        /// hooked.
        /// </summary>
        private void CreateLines(FileSystemInfo pFile)
        {
            mLines.Clear();

            StreamReader fi = new StreamReader(pFile.FullName);

            string line;
            while ((line = fi.ReadLine()) != null)
            {
                mLines.Add(line);
            }
            fi.Close();
        }

        /// <summary>
        /// Runs on a thread pool thread every 200 ms. For example, 5.2 s since the last matching
        /// echo triggers the timeout and 4.9 s does not.
        /// </summary>
        private void TimeoutTextFile(object pSender)
        {
            TimeSpan span = DateTime.Now.Subtract(mLastEchoReceived);


            if (span.TotalSeconds > 5)
            {
                InvokeTimeoutEvent(mFile);
                mDeviceConnection.DeviceDisconnectedEvent -= new DeviceConnection.DeviceDisconnected(DeviceDisconnectedEvent);
                mDeviceConnection.CharacterReceivedEvent -= new DeviceConnection.CharacterReceived(CharacterReceivedEvent);
                mTimeoutTimer.Dispose();
            }
        }

        /// <summary>
        /// Called by the connection with one or more received characters. In character mode, each
        /// one that equals the next expected character advances the index and writes the following
        /// character. Characters that do not match are skipped without resetting anything. In chunk
        /// mode only the last character of the current chunk is looked for. The first match moves
        /// on and the rest of pChar is ignored.
        /// </summary>
        public void CharacterReceivedEvent(string pChar)
        {
            if (mSending)
            {
                char[] chars = pChar.ToCharArray();

                if (mSendByCharacter)
                {
                    foreach (char c in chars)
                    {
                        if (mTextChars[mTextIndex] == c)
                        {
                            mTextIndex += 1;

                            mLastEchoReceived = DateTime.Now;

                            // Reaching the end finishes the send; the return keeps any remaining
                            // received characters from indexing past the array.
                            if (mTextIndex == mTextChars.Length)
                            {
                                Finished();
                                return;
                            }
                            else
                            {
                                mDeviceConnection.Write(mText.Substring(mTextIndex, 1));
                            }
                        }
                    }
                }
                else if (mSendByChunk)
                {
                    foreach (char c in chars)
                    {
                        // For chunk "G1", any received "1" counts as its echo.
                        if (mCurrentChunk[mCurrentChunk.Length - 1] == c)
                        {
                            mLastEchoReceived = DateTime.Now;

                            SendNextChunk();
                            return;
                        }
                    }
                }
            }
        }

        private void SendNextChunk()
        {
            // The chunk written by Send was index 0, so the first call here moves to index 1.
            mChunkIndex += 1;

            if (mChunkIndex < mChunks.Count)
            {
                mCurrentChunk = mChunks[mChunkIndex];

                mDeviceConnection.Write(mCurrentChunk);

                if (mCurrentChunk.StartsWith(" ") ||
                    mCurrentChunk.StartsWith("\r"))
                {
                    // Blocks the thread that delivered the echo for 35 ms after each space or
                    // carriage return chunk.
                    System.Threading.Thread.Sleep(35);
                }
            }
            else
            {
                Finished();
            }
        }

        private void Finished()
        {
            mSending = false;

            // Disposing the timer ends further timeout checks for this send.
            mTimeoutTimer.Dispose();

            // New delegate instances remove the earlier subscriptions because delegate equality
            // compares target and method.
            mDeviceConnection.DeviceDisconnectedEvent -= new DeviceConnection.DeviceDisconnected(DeviceDisconnectedEvent);
            mDeviceConnection.CharacterReceivedEvent -= new DeviceConnection.CharacterReceived(CharacterReceivedEvent);
            // Raised on the thread that delivered the final echo.
            InvokeFinishedEvent(mFile);
        }

        public void InvokeSendEvent(FileInfo pFile)
        {
            SendTextFile ev = SendTextFileEvent;
            if (ev != null)
            {
                ev(pFile);
            }
        }

        private void InvokeFinishedEvent(FileInfo pFile)
        {
            FinishedSendingTextFile ev = FinishedSendingTextFileEvent;
            if (ev != null)
            {
                ev(pFile);
            }
        }

        private void InvokeTimeoutEvent(FileInfo pFile)
        {
            TimeoutSendingTextFile ev = TimeoutSendingTextFileEvent;
            if (ev != null)
            {
                ev(pFile);
            }
        }

        private void InvokeErrorEvent(string pError)
        {
            ErrorSendingTextFile ev = ErrorSendingTextFileEvent;
            if (ev != null)
            {
                ev(pError);
            }
        }
    }
}
