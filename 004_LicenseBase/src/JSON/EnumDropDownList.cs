/*
 * Renders an HTML drop-down for an enum-typed model property, offering every value of that enum
 * after a leading option label.
 */
using System;
using System.Linq.Expressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Html;

namespace LicenseBase.JSON
{
	/// <summary>
	/// Extension for Html.DropDownListFor&lt;TModel, TProperty&gt; whereas TProperty is an enum
	/// </summary>
	public static class EnumDropDownList
	{
		public static HtmlString EnumDropDownListFor<TModel, TProperty>(this HtmlHelper<TModel> htmlHelper, Expression<Func<TModel, TProperty>> modelExpression, string firstElement)
		{
			// ReturnType is the declared TProperty, so a nullable enum property fails the IsEnum
			// check and throws.
			Type propertyType = modelExpression.ReturnType;
			if (!propertyType.IsEnum)
				throw new ArgumentException(string.Format("Type {0} is not an enum", propertyType));

			// The items are the enum's values, so both the shown text and the posted value are the
			// value names.
			var selectListItems = new SelectList(Enum.GetValues(propertyType));
			return htmlHelper.DropDownListFor(modelExpression, selectListItems, firstElement);
		}
	}
}
