/*
 * Exposes a .NET Task to scripts through status properties, wait, result, error and tostring. Wait
 * and result block on the task and swallow AggregateException, so a faulted or canceled task does
 * not raise in the script. Result then gives nil for those tasks, and error reports the first
 * flattened inner exception.
 */
using System;
using System.Threading.Tasks;
using YScript;

namespace YScript.Dotnet
{
	public class TaskMetatable : TypedMetatable<Task>
	{
		/// <summary>
		/// Read through reflection so any Task&lt;T&gt; works; gives null when the runtime type has
		/// no Result property.
		/// </summary>
		private static object GetResult(Task task)
		{
			var prop = task.GetType().GetProperty("Result");
			return prop?.GetValue(task);
		}

		private static Exception GetError(Task task)
		{
			return task.Exception?.Flatten().InnerException;
		}

		[MetaProperty("status", MetaPropertyKind.Get)]
		public int Status(IScript script)
		{
			var self = Self(script);
			// Canceled and faulted are checked before completed, because IsCompleted is also true
			// for those states.
			string state =
				self.IsCanceled ? "canceled" :
				self.IsFaulted ? "faulted" :
				self.IsCompleted ? "completed" :
				"running";
			script.PushString(state);
			return 1;
		}

		[MetaProperty("iscompleted", MetaPropertyKind.Get)]
		public int IsCompleted(IScript script)
		{
			var self = Self(script);
			script.PushBool(self.IsCompleted);
			return 1;
		}

		[MetaProperty("isfaulted", MetaPropertyKind.Get)]
		public int IsFaulted(IScript script)
		{
			var self = Self(script);
			script.PushBool(self.IsFaulted);
			return 1;
		}

		[MetaProperty("iscanceled", MetaPropertyKind.Get)]
		public int IsCanceled(IScript script)
		{
			var self = Self(script);
			script.PushBool(self.IsCanceled);
			return 1;
		}

		[MetaProperty("id", MetaPropertyKind.Get)]
		public int Id(IScript script)
		{
			var self = Self(script);
			script.PushInt(self.Id);
			return 1;
		}

		[MetaFunction("wait")]
		public int Wait(IScript script)
		{
			var self = Self(script);
			try
			{
				self.Wait();
			}
			catch (AggregateException) { }
			return 0;
		}

		[MetaFunction("result")]
		public int Result(IScript script)
		{
			var self = Self(script);
			try
			{
				self.Wait();
			}
			catch (AggregateException) { }

			if (self.IsFaulted || self.IsCanceled)
			{
				script.PushNil();
				return 1;
			}
			else
			{
				var res = GetResult(self);
				script.PushObject(res);
				return 1;
			}
		}

		/// <summary>
		/// Does not wait, so a running task gives its current exception, or null if there is none.
		/// </summary>
		[MetaFunction("error")]
		public int Error(IScript script)
		{
			var self = Self(script);
			var res = GetError(self);
			script.PushObject(res);
			return 1;
		}

		[MetaEvent("__tostring")]
		public int ToStringMeta(IScript script)
		{
			var self = Self(script);
			script.PushString(string.Format("Task: 0x{0:x8} ({1})", self.Id, self.IsCanceled ? "canceled" : self.IsFaulted ? "faulted" : self.IsCompleted ? "completed" : "running"));
			return 1;
		}
	}
}
