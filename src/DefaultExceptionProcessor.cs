using System;

namespace Xamarin.InsightsCore
{
	internal interface IExceptionProcessor
	{
		string ProcessException(Exception exception);
	}

	internal class DefaultExceptionProcessor : IExceptionProcessor
	{
		/// <summary>
		/// The report text: type, message, stack trace and the inner exceptions.
		/// </summary>
		public string ProcessException(Exception exception)
		{
			return exception.ToString();
		}
	}
}
