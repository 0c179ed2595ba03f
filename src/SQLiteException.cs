using System;

namespace DatabaseAdapter
{
	/// <summary>
	/// SQlite 操作错误引发的系统异常
	/// </summary>
	public class SQLiteException : Exception
	{
		public SQLiteException()
		{ }


		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="message">错误提示</param>
		public SQLiteException(string message)
			: base(message)
		{ }

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="message">错误提示</param>
		/// <param name="innerException">内部异常</param>
		public SQLiteException(string message, Exception innerException)
			: base(message, innerException)
		{ }

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="message">错误提示</param>
		/// <param name="code">错误代码</param>
		/// <param name="command">致错的SQL语句</param>
		public SQLiteException(string message, int code, string command)
			: base(message)
		{
			m_code = code;
			m_command = command;
			errorMsg = new string[] { message };
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="msgList">错误信息汇总</param>
		public SQLiteException(string[] msgList)
		{
			errorMsg = msgList;
		}

		/// <summary>
		/// 获取错误代码
		/// </summary>
		public int Code
		{
			get
			{
				return m_code;
			}
		}

		/// <summary>
		/// 获取致错的SQL语句
		/// </summary>
		public string Command
		{
			get
			{
				return m_command;
			}
		}

		/// <summary>
		/// 获取错误信息
		/// </summary>
		public override string Message
		{
			get
			{
				string tmpMsg = base.Message;
				if (errorMsg != null)
				{
					for (int i = 0; i < errorMsg.Length; i++)
					{
						if (i == 0)
						{
							tmpMsg = errorMsg[i];
						}
						else
						{
							tmpMsg = tmpMsg + System.Environment.NewLine + errorMsg[i];
						}
					}//for
				}//if
				return tmpMsg;
			}//get
		}//Message

		private string[] errorMsg;
		private int m_code;
		private string m_command;
	}
}
