/*
 * Moves values between ASP.NET server controls and plain data. BindHtmlSelect fills an HtmlSelect
 * from a table, view or list and can add a leading placeholder option. GetWebControls walks the
 * current request's parameter names, finds matching controls under the given root, and collects
 * their trimmed values into a Hashtable keyed by control ID. SetWebControls does the reverse: it
 * pushes each Hashtable entry into the control whose ID matches the key. Reading depends on
 * HttpContext.Current, so it only works during a live request.
 */
using System;
using System.Data;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;

namespace Common.SysPage
{
    public class ControlBindHelper
    {
        /// <summary>
        /// 绑定下拉框
        /// </summary>
        /// <param name="_Memo">默认的选项的Text</param>
        public static void BindHtmlSelect(DataTable dt, HtmlSelect select, string _Name, string _ID, string _Memo)
        {
            // Text and value columns are set before DataBind, because binding reads them to build
            // each option.
            select.DataSource = dt;
            select.DataTextField = _Name;
            select.DataValueField = _ID;
            select.DataBind();
            // The placeholder is inserted only after DataBind, since binding rebuilds the item
            // list and would drop it. A null _Memo throws here, and a blank or whitespace-only
            // _Memo adds no placeholder.
            if (!string.IsNullOrEmpty(_Memo.Trim()))
            {
                // The placeholder's value is an empty string, so a later read of this select
                // through GetWebControls yields "" when nothing is chosen.
                select.Items.Insert(0, new System.Web.UI.WebControls.ListItem(_Memo, ""));
            }
        }
        /// <summary>
        /// 绑定下拉框
        /// </summary>
        /// <param name="_Memo">默认的选项的Text</param>
        public static void BindHtmlSelect(DataView dv, HtmlSelect select, string _Name, string _ID, string _Memo)
        {
            // Same flow as the DataTable overload; the view's sort and filter decide which rows
            // become options, and in what order.
            select.DataSource = dv;
            select.DataTextField = _Name;
            select.DataValueField = _ID;
            select.DataBind();
            if (!string.IsNullOrEmpty(_Memo.Trim()))
            {
                select.Items.Insert(0, new System.Web.UI.WebControls.ListItem(_Memo, ""));
            }
        }
        /// <summary>
        /// 绑定下拉框
        /// </summary>
        /// <param name="_Memo">默认的选项的Text</param>
        public static void BindHtmlSelect(IList list, HtmlSelect select, string _Name, string _ID, string _Memo)
        {
            // Same flow as the other overloads; each list element must expose properties named by
            // _Name and _ID, or DataBind fails.
            select.DataSource = list;
            select.DataTextField = _Name;
            select.DataValueField = _ID;
            select.DataBind();
            if (!string.IsNullOrEmpty(_Memo.Trim()))
            {
                select.Items.Insert(0, new System.Web.UI.WebControls.ListItem(_Memo, ""));
            }
        }
        /// <summary>
        /// 绑定下拉框
        /// </summary>
        public static void BindHtmlSelect<T>(IList<T> list, HtmlSelect select, string _Name, string _ID, string _Memo)
        {
            // Generic form of the IList overload with the same placeholder rule.
            select.DataSource = list;
            select.DataTextField = _Name;
            select.DataValueField = _ID;
            select.DataBind();
            if (!string.IsNullOrEmpty(_Memo.Trim()))
            {
                select.Items.Insert(0, new System.Web.UI.WebControls.ListItem(_Memo, ""));
            }
        }
        /// <summary>
        /// 获取Web控件值(不带前缀)
        /// </summary>
        /// <param name="page">当前Page</param>
        /// <returns>返回Hashtable数据 可以通过 _ht["被页面控件的ID"] 索引获取控件值</returns>
        public static Hashtable GetWebControls(System.Web.UI.Control page)
        {
            Hashtable _ht = new Hashtable();
            // Request.Params merges query string, form, cookie and server-variable names. Only
            // names that resolve to a control under page produce an entry.
            int _count = System.Web.HttpContext.Current.Request.Params.Count;
            for (int i = 0; i < _count; i++)
            {
                string _key = System.Web.HttpContext.Current.Request.Params.GetKey(i);
                // When a posted name resolves to a control, the entry is keyed by that control's
                // ID, not by the posted name. For example, a name carrying a naming-container
                // prefix is stored under the short ID, which is why the result is described as
                // having no prefix.
                Control _ctr = page.FindControl(_key);
                if (_ctr != null)
                {
                    // These checks are separate ifs, not else-if. An HtmlInputPassword is also an
                    // HtmlInputText, so both branches run, but both write the same trimmed value
                    // under the same key.
                    if (_ctr is HtmlInputText)//文本框
                    {
                        HtmlInputText _v = (HtmlInputText)_ctr;
                        _ht[_v.ID] = _v.Value.Trim();
                    }
                    if (_ctr is TextBox)//文本框
                    {
                        TextBox _v = (TextBox)_ctr;
                        _ht[_v.ID] = _v.Text.Trim();
                    }
                    if (_ctr is HtmlSelect)//下拉框
                    {
                        HtmlSelect _v = (HtmlSelect)_ctr;
                        _ht[_v.ID] = _v.Value.Trim();
                    }
                    if (_ctr is HtmlInputHidden)//隐藏域
                    {
                        HtmlInputHidden _v = (HtmlInputHidden)_ctr;
                        _ht[_v.ID] = _v.Value.Trim();
                    }

                    if (_ctr is HtmlInputPassword)//密码框
                    {
                        HtmlInputPassword _v = (HtmlInputPassword)_ctr;
                        _ht[_v.ID] = _v.Value.Trim();
                    }

                    if (_ctr is HtmlInputCheckBox)//多选按钮
                    {
                        HtmlInputCheckBox _v = (HtmlInputCheckBox)_ctr;
                        // Checkboxes store the int 1 or 0, not a string, so callers must not cast
                        // every entry to string.
                        _ht[_v.ID] = _v.Checked ? 1 : 0;
                    }

                    if (_ctr is HtmlTextArea)//文本区域
                    {
                        HtmlTextArea _v = (HtmlTextArea)_ctr;
                        _ht[_v.ID] = _v.Value.Trim();
                    }

                }
            }
            return _ht;
        }
        /// <summary>
        /// 获取Web控件值(不带前缀)
        /// </summary>
        /// <param name="page">当前Page</param>
        /// <returns>返回Hashtable数据 可以通过 _ht["被页面控件的ID"] 索引获取控件值</returns>
        public static Hashtable GetWebControls(System.Web.UI.Control page, string filterID)
        {
            Hashtable _ht = new Hashtable();
            int _count = System.Web.HttpContext.Current.Request.Params.Count;
            // Identical to the one-argument overload except for the skip below.
            for (int i = 0; i < _count; i++)
            {
                string _key = System.Web.HttpContext.Current.Request.Params.GetKey(i);
                //过滤ID
                if (!string.IsNullOrEmpty(filterID) && _key == filterID)
                {
                    continue;
                }
                Control _ctr = page.FindControl(_key);
                if (_ctr != null)
                {
                    if (_ctr is HtmlInputText)//文本框
                    {
                        HtmlInputText _v = (HtmlInputText)_ctr;
                        _ht[_v.ID] = _v.Value.Trim();
                    }
                    if (_ctr is TextBox)//文本框
                    {
                        TextBox _v = (TextBox)_ctr;
                        _ht[_v.ID] = _v.Text.Trim();
                    }
                    if (_ctr is HtmlSelect)//下拉框
                    {
                        HtmlSelect _v = (HtmlSelect)_ctr;
                        _ht[_v.ID] = _v.Value.Trim();
                    }
                    if (_ctr is HtmlInputHidden)//隐藏域
                    {
                        HtmlInputHidden _v = (HtmlInputHidden)_ctr;
                        _ht[_v.ID] = _v.Value.Trim();
                    }

                    if (_ctr is HtmlInputPassword)//密码框
                    {
                        HtmlInputPassword _v = (HtmlInputPassword)_ctr;
                        _ht[_v.ID] = _v.Value.Trim();
                    }

                    if (_ctr is HtmlInputCheckBox)//多选按钮
                    {
                        HtmlInputCheckBox _v = (HtmlInputCheckBox)_ctr;
                        _ht[_v.ID] = _v.Checked ? 1 : 0;
                    }

                    if (_ctr is HtmlTextArea)//文本区域
                    {
                        HtmlTextArea _v = (HtmlTextArea)_ctr;
                        _ht[_v.ID] = _v.Value.Trim();
                    }

                }
            }
            return _ht;
        }

        /// <summary>
        /// 设置Web控件的值
        /// </summary>
        /// <param name="page">当前Page</param>
        /// <param name="ht">包含所有值的Hashable</param>
        public static void SetWebControls(Control page, Hashtable ht)
        {
            // With an empty table nothing is looked up. Otherwise every key must be a string,
            // because the foreach casts each key and throws on any other type.
            if (ht.Count == 0)
            {
                return;
            }
            object _v = null;
            foreach (string _key in ht.Keys)
            {
                // A null value makes the ToString calls below throw, so callers must store
                // non-null values.
                _v = ht[_key];
                Control _ctr = page.FindControl(_key);
                if (_ctr != null)
                {
                    // Only the first matching branch runs, so the order matters. HtmlInputText
                    // also catches password inputs, and HtmlSelect must come before
                    // HtmlContainerControl, which it derives from.
                    if (_ctr is HtmlInputText)//文本框
                    {
                        HtmlInputText _t = (HtmlInputText)_ctr;
                        _t.Value = _v.ToString();
                    }
                    else if (_ctr is TextBox)//文本框
                    {
                        TextBox _t = (TextBox)_ctr;
                        _t.Text = _v.ToString();
                    }
                    else if (_ctr is DropDownList)//下拉框
                    {
                        DropDownList _t = (DropDownList)_ctr;
                        // Setting SelectedValue requires the value to exist among the list's
                        // items, so the list must be bound before this call.
                        _t.SelectedValue = _v.ToString();
                    }
                    else if (_ctr is HtmlSelect)//下拉框
                    {
                        HtmlSelect _t = (HtmlSelect)_ctr;
                        _t.Value = _v.ToString();
                    }

                    else if (_ctr is HtmlContainerControl)//文本区域
                    {
                        HtmlContainerControl _t = (HtmlContainerControl)_ctr;
                        // Catches any remaining container element, including textareas, and writes
                        // the value as encoded inner text rather than markup.
                        _t.InnerText = _v.ToString();

                    }

                    else if (_ctr is HtmlInputHidden)//隐藏域
                    {
                        HtmlInputHidden _t = (HtmlInputHidden)_ctr;
                        _t.Value = _v.ToString();
                    }

                    else if (_ctr is HtmlInputPassword)//密码框
                    {
                        HtmlInputPassword _t = (HtmlInputPassword)_ctr;
                        _t.Value = _v.ToString();
                    }
                    else if (_ctr is System.Web.UI.WebControls.Label)//标签
                    {
                        System.Web.UI.WebControls.Label _t = (System.Web.UI.WebControls.Label)_ctr;
                        // Labels have no posted value, so they can be filled here but are never
                        // read back by GetWebControls.
                        _t.Text = _v.ToString();


                    }

                    else if (_ctr is HtmlTextArea)//文本区域
                    {
                        HtmlTextArea _t = (HtmlTextArea)_ctr;
                        _t.Value = _v.ToString();

                    }
                }
            }
        }







    }
}
