/*
 * Fills a confirmation template that uses ##tag## placeholders, treating the template as an order
 * or a resource confirmation by its type. Each new template is split on a delimiter tag into outer
 * content and a repeated list section, and the tags in each part are collected.
 * GetFullConfirmation fills outer tags from form fields and the current worker's name, renders the
 * list section once per JSON entry, and puts the rows where the section was cut out.
 * GetConfirmation tracks edit mode: while editing it returns the raw template, and on leaving it
 * adopts an edited template before rendering.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.UI.ViewModels;

#endregion

namespace ZENTATRO.HitCall.UI.Classes
{
    public class ConfirmationBuilder
    {
        /// <summary>
        /// The type picks the delimiter tag in DivideTemplate and whether ParseJsonData sums row
        /// totals.
        /// </summary>
        private ConfirmationType _confirmationType;
        /// <summary>
        /// Marker placed in _content where the list section was cut out, so the rendered rows can
        /// be put back at that spot.
        /// </summary>
        private const string LIST_TAG = "##LISTCONTENT##";

        public List<string> Tags;
        public List<string> ListTags;
        public Dictionary<string, string> TagValues;
        public Dictionary<string, string> ListTagValues; 
        
        /// <summary>
        /// _origTemplate is only set by InitializeTemplate, so ResetTemplateToOriginal can undo
        /// templates later applied through SetTemplate or an edit.
        /// </summary>
        private string _template, _origTemplate;
        /// <summary>
        /// _content is the template outside the list section; _contentList is the text between the
        /// two delimiters, rendered once per row.
        /// </summary>
        private string _content, _contentList;

        private bool _isEditActive;

        public bool IsEditActive { get { return _isEditActive; } }

        public ConfirmationBuilder(ConfirmationType type)
        {
            Initialize(type);
        }

        public ConfirmationBuilder(ConfirmationType type, string template)
        {
            Initialize(type);
            InitializeTemplate(template);
        }

        private void Initialize(ConfirmationType type)
        {
            _confirmationType = type;

            Tags = new List<string>();
            ListTags = new List<string>();
            TagValues = new Dictionary<string, string>();
            ListTagValues = new Dictionary<string, string>();
        }

        /// <summary>
        /// Each call splits the template again and replaces Tags (and ListTags when a list section
        /// exists) rather than adding to them.
        /// </summary>
        public void SetTemplate(string template)
        {
            _template = template;
            DivideTemplate();
        }

        public void InitializeTemplate(string template)
        {
            _origTemplate = template;
            SetTemplate(template);
        }

        public void ResetTemplateToOriginal()
        {
            SetTemplate(_origTemplate);
        }

        /// <summary>
        /// Example: edit mode is active, isModifyEnabled is false and the caller passes an edited
        /// template. The edit becomes the current template, edit mode ends and the filled
        /// confirmation is returned. If currentTemplate is null in that case, edit mode stays
        /// active even though the filled text is returned.
        /// </summary>
        public string GetConfirmation(List<DynamicFormViewModel> allFields, string jsonData, bool isModifyEnabled, string currentTemplate = null)
        {
            if (_isEditActive && !isModifyEnabled && currentTemplate != null)
            {
                CheckTemplateChanges(currentTemplate);
                _isEditActive = false;
            }

            else if (!_isEditActive & isModifyEnabled)
            {
                _isEditActive = true;
            }

            // Outside edit mode the values are filled in; in edit mode the raw template is
            // returned so its tags stay editable.
            if (!isModifyEnabled)
            {
                return GetFullConfirmation(allFields, jsonData);
            }

            return GetConfirmationTemplate();
        }

        public string GetConfirmationTemplate()
        {
            return _template;
        }

        /// <summary>
        /// Both dictionaries are cleared first because they are filled with Add, which throws on a
        /// key left over from an earlier call.
        /// </summary>
        public string GetFullConfirmation(List<DynamicFormViewModel> allFields, string jsonData)
        {
            TagValues.Clear();
            ListTagValues.Clear();

            SetTagValues(allFields);

            // This must run after SetTagValues and before AddContentValues, because for orders it
            // adds ##sale_total_price## to TagValues.
            string listData = ParseJsonData(jsonData, IsOrderConfirmation);

            string contentParsed = AddContentValues(_content, TagValues);

            // When the template had no list section, _content holds no marker and this Replace
            // changes nothing.
            return contentParsed.Replace(LIST_TAG, listData);
        }

        /// <summary>
        /// Applies the edited text only when it differs, so an unchanged template is not split and
        /// parsed again.
        /// </summary>
        private void CheckTemplateChanges(string currentTemplate)
        {
            if (!currentTemplate.Equals(_template))
            {
                //resending with edited content
                SetTemplate(currentTemplate);
            }
        }

        
        private bool IsOrderConfirmation { get { return _confirmationType == ConfirmationType.OrderEmail || _confirmationType == ConfirmationType.OrderSms; } }
        /// <summary>
        /// A field matches a tag by its name, compared in lower case, and the value is stored under
        /// the tag's own casing. Any exception, such as a second field with the same name or a
        /// worker that is not a User, is logged and skips the remaining fields.
        /// </summary>
        private void SetTagValues(List<DynamicFormViewModel> allFields)
        {
            try
            {
                foreach (DynamicFormViewModel fieldVM in allFields)
                {
                    // Example: a field named "Email" becomes "##email##" and matches a tag written
                    // "##EMAIL##".
                    string parsedName = string.Format("##{0}##", fieldVM.Name.ToLower());

                    foreach (string tag in Tags)
                    {
                        if (tag.ToLower().Equals(parsedName))
                        {
                            TagValues.Add(tag, fieldVM.GetValue(""));
                        }
                    }
                }

                // This check is case-sensitive, unlike the field match above.
                if (Tags.Contains("##seller_name##"))
                {
                    string username = (ApplicationActivity.Instance.Worker as User).Name;
                    TagValues.Add("##seller_name##", username);
                }
            
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog("Exception while parsing tags");
                Log.Instance.logException(ex);
            }
        }

        /// <summary>
        /// Replaces each tag with its value in turn; tags without a value stay in the text as
        /// written.
        /// </summary>
        private string AddContentValues(string source, Dictionary<string, string> tagValues)
        {
            string result = source;

            foreach (KeyValuePair<string, string> pair in tagValues)
            {
                result = result.Replace(pair.Key, pair.Value);
            }

            return result;
        }

        /// <summary>
        /// Example: "A##PRODUCTINFO##B##PRODUCTINFO##C" splits into three parts, giving _content
        /// "A##LISTCONTENT##C" and _contentList "B". One part (no delimiter) keeps the whole
        /// template as content; two parts, or four or more, keep only the text before the first
        /// delimiter.
        /// </summary>
        private void DivideTemplate()
        {
            string delimiterTag = IsOrderConfirmation ? "##PRODUCTINFO##" : "##RESOURCEINFO##";

            string[] delimitedContent = _template.Split(new[] { delimiterTag }, StringSplitOptions.None);

            // Only one or three parts pass this test; any other count goes to the else branch.
            if ((delimitedContent.Count() % 2) != 0 && (delimitedContent.Count() <= 3) ) 
            {
                if (delimitedContent.Count() > 2)
                {
                    _content = delimitedContent[0] + LIST_TAG + delimitedContent[2];
                    _contentList = delimitedContent[1];

                    ParseTagsContent();
                    ParseTagsList();
                }

                else
                {
                    _content = delimitedContent[0];
                    ParseTagsContent();
                }
            }

            else
            {
                _content = delimitedContent[0];
                ParseTagsContent();
            }
        }

        private void ParseTagsContent()
        {
            Tags = ParseTags(_content);
        }

        private void ParseTagsList()
        {
            ListTags = ParseTags(_contentList);
        }

        /// <summary>
        /// Returns each distinct tag once, in the order it first appears; for example, "##name##
        /// and ##name##" gives one tag.
        /// </summary>
        private List<string> ParseTags(string source)
        {
            List<string> tags = new List<string>();

            // A tag is ##, then one or more characters that are not #, carriage return or newline,
            // then ##.
            var matches = System.Text.RegularExpressions.Regex.Matches(source, @"##[^#\r\n]+?##");

            foreach (var match in matches)
            {
                if (!tags.Contains(match.ToString()))
                {
                    tags.Add(match.ToString());
                }
            }
            
            return tags;
        }

        /// <summary>
        /// Each JSON property whose value has children becomes one row; the property name itself is
        /// not used. An exception in a row is swallowed and the loop goes on to the next property.
        /// </summary>
        private string ParseJsonData(string jsonData, bool isProductData)
        {
            // With no data the list section is rendered once with the cleared ListTagValues, so
            // its tags stay as written, and for orders no sale total is added.
            if (string.IsNullOrEmpty(jsonData)) { return AddContentValues(_contentList, ListTagValues); }

            JObject listJson = JObject.Parse(jsonData);
            string renderedRows = String.Empty;

            double saleTotalPrice = 0;

            if (listJson != null && listJson.HasValues)
            {
                foreach (var property in listJson)
                {
                    try
                    {
                        if (property.Value.HasValues)
                        {
                            // Cleared for each row so Add does not meet the previous row's keys.
                            ListTagValues.Clear();

                            if (property.Value != null)
                            {

                                foreach (string tag in ListTags)
                                {
                                    // Example: the tag "##qty##" reads the key "qty" of the row
                                    // object.
                                    string justTag = tag.Replace("##", "");

                                    // A key missing from the row yields an empty string, so that
                                    // tag is removed from the row text.
                                    string value = property.Value[justTag] != null ? property.Value[justTag].ToString() : String.Empty;

                                    ListTagValues.Add(tag, value);
                                }
                            }

                            renderedRows += AddContentValues(_contentList, ListTagValues);

                            if (isProductData)
                            {
                                // The row's total is its "total" key. If the key is missing or its
                                // value does not parse, an exception skips the row: its text has
                                // already been appended, but its price is left out of the total.
                                saleTotalPrice += double.Parse(property.Value["total"].ToString());
                            }
                        }
                    }
                    catch { }
                } 
            }

            // Example: row totals 10 and 2.5 give "12.50".
            if (isProductData)
            {
                TagValues.Add("##sale_total_price##", saleTotalPrice.ToString("0.00"));
            }

            return renderedRows;
        }
    }
}
