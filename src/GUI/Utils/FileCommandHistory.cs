/*
 * Keeps a command history in a linked list loaded from a text file of "time:command" lines, and
 * appends each recorded command to that file. The list ends with a null sentinel node that stands
 * for the empty line not yet entered. Reset puts the cursor on it, Up and Down move the cursor,
 * and Record fills the sentinel and adds a new one. The writer uses AutoFlush, so each record
 * reaches the file at once. Close drops the writer, and Record or Reopen opens it again at the end
 * of the file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LorriVo.Windows.GUI.Utils
{
    internal sealed class FileCommandHistory : AbstractCommandHistory, IDisposable
    {
        /// <summary>
        /// Null under a name, used as the value of the sentinel node.
        /// </summary>
        private const string NULL = null;

        private string _path;
        private StreamWriter? _writer;

        private LinkedList<string> _commandHistory;
        private LinkedListNode<string> _currentNode;

        public FileCommandHistory(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException(nameof(path));
            }
            _path = path;

            _commandHistory = new LinkedList<string>();
            // A missing file is created, and an existing one is opened after it has been read.
            // Either way, writing starts at its end.
            FileMode openMode = FileMode.CreateNew;
            if (File.Exists(path))
            {
                using StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                string? previousCommand = NULL;
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine()!;
                    int indexOfDivideSignal = line.IndexOf(':');
                    // Lines with no colon, or with nothing after it, are skipped: "abc" and "5:"
                    // are both dropped.
                    if (indexOfDivideSignal == -1 || (indexOfDivideSignal + 1) >= line.Length)
                    {
                        continue;
                    }
                    // Only the first colon splits, so "5:a:b" yields the command "a:b".
                    string command = line.Substring(indexOfDivideSignal + 1);
                    // Equal neighbouring commands collapse into one entry, so a file holding "x",
                    // "x", "y" loads as two entries.
                    if (previousCommand is null || previousCommand != command)
                    {
                        previousCommand = command;
                        _commandHistory.AddLast(command);
                    }
                }
                reader.Close();
                openMode = FileMode.Open;
            }
            _writer = new StreamWriter(new FileStream(path, openMode, FileAccess.Write, FileShare.ReadWrite | FileShare.Inheritable))
            {
                AutoFlush = true
            };
            _writer.BaseStream.Position = _writer.BaseStream.Length;

            _commandHistory.AddLast(NULL);
            _currentNode = _commandHistory.Last;
            Reset();
        }

        public override string Current()
        {
            return _currentNode?.Value;
        }

        public override string Up()
        {
            // Up stops at the oldest entry and keeps returning it.
            var prevNode = _currentNode.Previous;
            if (prevNode != null)
            {
                _currentNode = prevNode;
            }
            return _currentNode.Value;
        }

        public override string Down()
        {
            // Down stops at the sentinel, where it returns null.
            var nextNode = _currentNode.Next;
            if (nextNode != null)
            {
                _currentNode = nextNode;
            }
            return _currentNode.Value;
        }

        public override void Record(string command)
        {
            Reset();
            // A command equal to the newest entry leaves the list unchanged, though it is still
            // written to the file below. Otherwise the sentinel takes the command and a new
            // sentinel becomes the cursor.
            if (_currentNode.Previous?.Value != command)
            {
                _currentNode.Value = command;
                _commandHistory.AddLast(NULL);
                _currentNode = _commandHistory.Last;
            }
            // The writer is null after Close. If reopening fails it stays null and the write is
            // skipped.
            if (_writer is null)
            {
                Reopen();
            }
            // Each line is Unix milliseconds, a colon and the command, which is the form the
            // constructor parses.
            _writer?.WriteLine(string.Format("{0}:{1}", DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString(), command));
        }

        public override void Reset()
        {
            _currentNode = _commandHistory.Last;
        }

        public override void Close()
        {
            if (_writer != null)
            {
                _writer.Close();
                _writer = null;
            }
        }

        public override void Reopen()
        {
            try
            {
                Close();
                // OpenOrCreate recreates the file if it is missing. The position then moves to the
                // end so existing lines are kept.
                _writer = new StreamWriter(new FileStream(_path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Inheritable))
                {
                    AutoFlush = true
                };
                _writer.BaseStream.Position = _writer.BaseStream.Length;
            }
            catch (Exception e)
            {
                Program.LogUnhandledException(e, false);
            }
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only a Dispose call closes the writer and clears the list; the finalizer merely drops
        /// the list reference.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Close();
                    _currentNode = null;
                    _commandHistory?.Clear();
                }
                _commandHistory = null;
                disposedValue = true;
            }
        }

        ~FileCommandHistory()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
