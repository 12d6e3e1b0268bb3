/*
 * Holds the state of a task being worked on. It extends TaskViewModel by restoring saved sale
 * fields, product orders and booking data, taken either from a dictionary and product list or from
 * a call history item. Each constructor runs InitFields, InitBookingView and Register first, then
 * restores any saved values. It then clears the unsaved-changes flag and reads the column
 * proportions from settings. Mediator callbacks registered here react to outcome changes, product
 * row removal and a finished server update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using System.Windows.Input;
using System.Windows;
using ZENTATRO.HitCall.Telephony;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    class ActiveTaskViewModel : TaskViewModel
    {
        private bool _taskHasUnsavedChanges = false;
        /// <summary>
        /// The getter checks the field view models first, so setting this to false does not make it
        /// read false while any contact or sale field still reports HasChanged.
        /// </summary>
        public bool TaskHasUnsavedChanges{
            get
            {
                bool result = checkFieldValuesChanged();
                if (result){
                    return result;
                }
                return _taskHasUnsavedChanges;
            }
            set{
                _taskHasUnsavedChanges = value;
            }
        }

        /// <summary>
        /// Stops at the first changed entry in ContactFields, then in SaleFields. Empty collections
        /// give false, and booking fields and product orders are not consulted.
        /// </summary>
        private bool checkFieldValuesChanged(){
            foreach (DynamicFormViewModel vm in ContactFields){
                if (vm.HasChanged()){
                    return true;
                }
            }

            foreach (DynamicFormViewModel vm in SaleFields){
                if (vm.HasChanged()){
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Restores a task from a sale-field dictionary and a product list, either of which may be
        /// null and is then skipped.
        /// </summary>
        public ActiveTaskViewModel(IDialogService service, Task task, Campaign campaign, Dictionary<string, string> saleFields
            , List<Product> products, bool ignoreHideNotes = false) : base(service, task, campaign, false){
            InitFields(ignoreHideNotes);
            InitBookingView();
            Register();

            if (saleFields != null){
                InitSaleFields(saleFields, true);
            }
            // Products are restored only when the product order view exists.
            if (products != null && AllProductOrders != null){
                int num = 0;
                foreach (Product product in products){
                    // Each Add appends a row and num follows it, so the first product fills
                    // OrderProducts[0], the second OrderProducts[1], and so on.
                    AllProductOrders.Add();
                    ProductOrderViewModel oVm = AllProductOrders.OrderProducts[num];
                    num++;
                    // Matches by Id so the chosen Product is the instance held in
                    // ProductSelection. When no Id matches, Product keeps whatever value Add gave
                    // the row.
                    foreach (Product p in oVm.ProductSelection){
                        if (p.Id == product.Id){
                            oVm.Product = p;
                            break;
                        }
                    }
                    oVm.ProductPrice = product.Price;
                    oVm.ProductPriceWithVat = product.PriceWithVat;
                    oVm.Quantity = product.Quantity;
                    // A positive SaleDiscount takes precedence. For example, SaleDiscount 0 with
                    // Discount 10 gives 10, while SaleDiscount 5 with Discount 10 gives 5.
                    oVm.Discount = product.SaleDiscount > 0 ? product.SaleDiscount : product.Discount;
                    oVm.Quantity = product.Quantity;
                }
            }
            // Clears only the explicit flag after restoring values; field-level HasChanged results
            // still feed TaskHasUnsavedChanges.
            TaskHasUnsavedChanges = false;
            SetGridSplitterStartingPosition();
        }

        /// <summary>
        /// Restores a task from a call history entry, taking the campaign from the entry and also
        /// restoring booking data when present.
        /// </summary>
        public ActiveTaskViewModel(IDialogService service, Task task, CallHistoryItem item, bool ignoreHideNotes = false)
            : base(service, task, item.Campaign, false){
            InitFields(ignoreHideNotes);
            InitBookingView();
            Register();

            if (item.SaleFields != null){
                InitSaleFields(item.SaleFields, true);
            }
            if (item.Products != null && AllProductOrders != null){
                int num = 0;
                foreach (Product product in item.Products){
                    AllProductOrders.Add();
                    ProductOrderViewModel oVm = AllProductOrders.OrderProducts[num];
                    num++;
                    foreach (Product p in oVm.ProductSelection){
                        if (p.Id == product.Id){
                            oVm.Product = p;
                            break;
                        }
                    }
                    oVm.ProductPrice = product.Price;
                    oVm.ProductPriceWithVat = product.PriceWithVat;
                    oVm.Quantity = product.Quantity;
                    oVm.Discount = product.SaleDiscount > 0 ? product.SaleDiscount : product.Discount;
                    oVm.Quantity = product.Quantity;
                }
            }
            // Booking data is restored only when the entry has resources and the campaign shows
            // bookings. ResetData runs first, so earlier booking state does not mix with the
            // restored values.
            if (item.Resources != null && AllBookings != null){
                AllBookings.ResetData();
                InitBookingExtraFields(item.BookingExtraFields);
                InitBookingTemplateFields(item.BookingTemplateFields);
                InitResources(item.Resources);
                InitBookingDateTimes(item.StartTime, item.EndTime);
                // A positive booking id on the call wins. Otherwise the id is read from the
                // outcome JSON's "booking_id" property, if that property exists.
                if (item.Call.BookingId > 0){
                    AllBookings.HistoryBookingId = item.Call.BookingId;
                }
                else{
                    var jsonOutcome = item.GetOutcomeJson(App.Database, App.API.Key);
                    if (jsonOutcome != null && jsonOutcome["booking_id"] != null){
                        AllBookings.HistoryBookingId = (int) jsonOutcome["booking_id"];
                    }
                }
            }

            TaskHasUnsavedChanges = false;
            SetGridSplitterStartingPosition();
        }

        /// <summary>
        /// Opens a task with no saved sale, product or booking values to restore.
        /// </summary>
        public ActiveTaskViewModel(IDialogService service, Task task, Campaign campaign, bool ignoreHideNotes = false)
            : base(service, task, campaign, false){
            InitFields(ignoreHideNotes);
            InitBookingView();
            Register();

            TaskHasUnsavedChanges = false;
            SetGridSplitterStartingPosition();
        }

        /// <summary>
        /// Returns null when no phone number passes the filter, since FirstOrDefault yields the
        /// default for a reference type.
        /// </summary>
        public ContactPhone GetNextPhone()
        {
            ContactPhone phone;
            // Picks the first number in list order that has not been dialled and is not marked as
            // not in use, so the order of AvailablePhoneNumbers sets the dialling priority. Only
            // digits, spaces, '-', '/' and '+' are accepted; a number with any other character is
            // skipped.
            phone = AvailablePhoneNumbers.FirstOrDefault(p => p.Phone != null && 
                                                        p.HasBeenDialled == false &&
                                                        p.NumberNotInUse == false &&
                                                        Regex.IsMatch(p.Phone, @"^[0-9-/+ ]+$"));

            return phone;
        }

        private void InitBookingView()
        {
           
            // Falls back to 60 when the campaign's default length is zero or negative.
            int bookingLength = _cmpg.DefaultBookingLength > 0 ? _cmpg.DefaultBookingLength : 60;

            if(ShowBookings)
            {
                // The external link is used only when the campaign has an external service and the
                // current worker's access token is non-empty.
                bool useExternalLink = (_cmpg.HasExternalService && 
                    !String.IsNullOrEmpty((ApplicationActivity.Instance.Worker as User).AccessToken));

                AllBookings = new AllBookingsViewModel(_service, _cmpg.Resources, _cmpg.ReserveStartRange, _cmpg.ReserveEndRange, bookingLength, useExternalLink);
            }
        }

        private void InitResources(List<Resource> resources)
        {
            AllBookings.SetSelectedResources(resources);
        }



        /// <summary>
        /// Either time equal to DateTime.MinValue means no stored booking time, and nothing is set.
        /// </summary>
        private void InitBookingDateTimes(DateTime start, DateTime end)
        {
            if(start.Equals(DateTime.MinValue) == false &&
                end.Equals(DateTime.MinValue) == false){
                try{
                    var dates = new List<DateTime>();
                    // Collects every calendar day from the start date to the end date inclusive.
                    // For example, Monday 15:00 to Wednesday 09:00 gives three dates, and an end
                    // before the start gives none.
                    for (DateTime date = start.Date; date <= end.Date; date = date.AddDays(1))
                        dates.Add(date);
                    AllBookings.SetEndValue(end);
                    AllBookings.SetStartValue(start);
                    AllBookings.SetBookingDates(dates.ToArray());
                }
                catch (Exception e){
                    Log.Instance.WriteLog("Failed to restore booking from history");
                    Log.Instance.logException(e);
                }
            }
        }

        /// <summary>
        /// Rebuilds the fields and clears the explicit unsaved flag.
        /// </summary>
        public void Refresh()
        {
            InitFields(false);
            TaskHasUnsavedChanges = false;
        }

        /// <summary>
        /// Writes one stored value into a field view model according to its type and returns the
        /// same instance. A null view model is returned untouched.
        /// </summary>
        private DynamicFormViewModel InitField(DynamicFormViewModel vm, KeyValuePair<string, string> field){
            if (vm != null)
                if (vm.Type == FieldType.RADIOBUTTON || vm.Type == FieldType.CHECKBOX || vm.Type == FieldType.DROPDOWN)
                {
                    int selectedId = 0;
                    // For a dropdown with an integer value, the option with that Id supplies the
                    // displayed name. For example, "3" with option 3 named "Email" shows "Email".
                    // Without such a named option the raw value is shown, and SelectedId is set to
                    // the parsed number either way.
                    if(vm.Type == FieldType.DROPDOWN && 
                        int.TryParse(field.Value, out selectedId)){
                        SelectableItem option = vm.Values.FirstOrDefault(x => x.Id == selectedId);
                        if(option != null && !String.IsNullOrEmpty(option.Name))
                        {
                            vm.SelectedValue = option.Name;
                        }
                        else
                        {
                            vm.SelectedValue = field.Value;
                        }
                        vm.SelectedId = selectedId;  
                    }else
                        vm.SelectedValue = field.Value;
                }
                else if (vm.Type == FieldType.DATEANDTIME){
                    vm.SetDateTimeFieldValues(field.Value);
                }
                else{
                    vm.Value = field.Value;
                }
            return vm;
        }

        /// <summary>
        /// Matches keys to SaleFields by Name, ignoring case. Keys with no match are ignored,
        /// except the four listed ones.
        /// </summary>
        private void InitSaleFields(Dictionary<string, string> fields, bool isSalefields = true)
        {
            if (fields == null)
                return;

            foreach (KeyValuePair<string, string> field in fields){
                DynamicFormViewModel vm = SaleFields.FirstOrDefault(f => f.Name.Equals(field.Key,StringComparison.InvariantCultureIgnoreCase));

                if(vm != null){
                    InitField(vm,field);
                }
                else if (field.Key.Equals("billing_method_id") || field.Key.Equals("payment_term_id")
                    || field.Key.Equals("delivery_method_id") || field.Key.Equals("delivery_term_id"))
                {
                    InitField(
                        SaleFields.FirstOrDefault(f => f.GetFieldName().Equals(field.Key)),
                        field);
                }
            }
        }

        /// <summary>
        /// Keys that match no extra field pass null to InitField, which then does nothing.
        /// </summary>
        private void InitBookingExtraFields(Dictionary<string, string> fields){
            if (fields == null)
                return;

            foreach (KeyValuePair<string, string> field in fields)
            {
                DynamicFormViewModel vm = BookingExtraFields.FirstOrDefault(f => f.Name.Equals(field.Key, StringComparison.InvariantCultureIgnoreCase));
                InitField(vm, field);
            }
        }

        /// <summary>
        /// Stored template keys are not view model names, so each key is mapped through the
        /// campaign's template-targeted booking fields.
        /// </summary>
        private void InitBookingTemplateFields(Dictionary<string, string> fields){
            if (fields == null)
                return;

            foreach (KeyValuePair<string, string> field in fields){
                string vmName = string.Empty;

                foreach (Field campaignField in _cmpg.BookingFields)
                {
                    // Get field name for booking history
                    if (campaignField.Target == TargetType.TEMPLATE)
                    {
                        // The text after the first ':' is compared with the key. Dropdowns use
                        // SelectedValue and other types use Value. For example, "x:room" matches
                        // key "room", and that campaign field's Name then selects the view model.
                        string[] values;
                        if (campaignField.Type != FieldType.DROPDOWN)
                            values = campaignField.Value.Split(new char[] { ':' });
                        else
                            values = campaignField.SelectedValue.Split(new char[] { ':' });

                        if (values.Count() > 1 && values[1].Equals(field.Key))
                        {
                            vmName = campaignField.Name;
                            break;
                        }
                    }
                }

                DynamicFormViewModel vm = BookingTemplateFields.FirstOrDefault(f => f.Name.Equals(vmName, StringComparison.InvariantCultureIgnoreCase));
                InitField(vm, field);
            }
        }

        public void UpdateConfirmations()
        {
            UpdateConfirmationData();
        }

        /// <summary>
        /// Subscribes this instance to three mediator messages, keyed by the literal strings below.
        /// </summary>
        private void Register()
        {
            // On an outcome change, updates the fields for the new status and reruns validation of
            // the booking start and end dates when bookings are shown.
            Mediator.Register("Lopputulos vaihdettu.", new Action<Status>(
                delegate (Status status){
                FieldsUpdate(status);

                if (AllBookings != null){
                    AllBookings.StartDate.triggerValidation(status);
                    AllBookings.EndDate.triggerValidation(status);
                }
            }));

            // Removes the given row from the product order list.
            Mediator.Register("Poista tuote tilauksesta", new Action<ProductOrderViewModel>(delegate (ProductOrderViewModel product)
            {
                AllProductOrders.Delete(product);
            }));

            // Sends the task update with the redial time. The callback replaces Task, rebuilds the
            // fields, reapplies sale data, reloads the phone numbers and clears the flag.
            Mediator.Register("Task ja kontaktin tiedot on valmiina päivitettäväksi palvelimelle.",
                new Action<RedialTime>(
                delegate (RedialTime updateRedial){
                    if(_task!=null){
                        UpdateTask(updateRedial, new TaskLoaded(delegate(Task task){
                            if(task != null){
                                Task = task;

                                InitFields(false);
                                if(task.sale != null)
                                {
                                    // ParseSalesData runs before the sale fields are filled from
                                    // Sales.
                                    ParseSalesData(task.sale);
                                    InitSaleFields(this.Sales,true);
                                }
                                AvailablePhoneNumbers = getAvailablePhoneNumbers();
                                TaskHasUnsavedChanges = false;
                            }
                            // The completion message is sent even when the returned task is null,
                            // in which case the current data is left unchanged.
                            Mediator.NotifyColleagues("Task ja kontaktin tiedot päivitetty palvelimelle.", task);
                        }));
                    }
                }));
        }

        public override void SaveTask(TaskPhoneCall callData, bool readyToSend = true)
        {
            base.SaveTask(callData, readyToSend);
            // Clears the explicit flag once the base save has been called.
            TaskHasUnsavedChanges = false;
        }

        public void EnableSaleFields(Status status)
        {
            FieldsUpdate(status);
        }

        private void SetGridSplitterStartingPosition()
        {
            try{
                // Loads and calculates starting proportions (length) of Comments and Task site. 
                string width = App.Settings.Get("comment_column_width");
                string taskWidth = App.Settings.Get("task_column_width");
                // Appending "*" makes star-sized lengths, so the two settings act as proportions.
                // For example, "2" and "3" split the width 40% to 60%.
                GridLengthConverter glc = new GridLengthConverter(); 
                CommentColumnWidth = (GridLength)glc.ConvertFrom(width + "*"); 
                TaskColumnWidth = (GridLength)glc.ConvertFrom(taskWidth + "*");  
            }catch (Exception ex){
                Log.Instance.WriteLog("failed to get TaskView GridSplitter position");
                Log.Instance.logException(ex);
            }         
        }
    }
}
