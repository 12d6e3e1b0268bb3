/*
 * Builds an order out of rows, each a ProductOrderViewModel with its own product array built from
 * the available products. CreateNewRow calls Add, which subscribes to each new row's
 * PropertyChanged, and Delete unsubscribes before removing the row. Any row or collection change
 * raises change notifications for SumTotal and SumTotalWithVat, which are recomputed on every
 * read. A Mediator message sets CanCreateOrder from the current status, and that flag gates row
 * creation.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Linq;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    public class AllProductsOrderViewModel : ViewModelBase
    {
        private Product[] _availableProducts;
        private RelayCommand _createNewRow;
        private bool _canCreateOrder;
        private ObservableCollection<ProductOrderViewModel> _orderProducts;
        private IDialogService _service;

        #region commands

        public ICommand CreateNewRow 
        {
            get
            {
                // The command is created on first access and cached, and CanCreateOrder serves as
                // its CanExecute.
                return _createNewRow ?? (_createNewRow = new RelayCommand(
                    param =>
                    {
                        Add();
                    },
                    param => CanCreateOrder));
            }
        }
        #endregion

        #region properties
        public bool CanCreateOrder
        {
            // Stays false while no products are available, even if the stored flag is true.
            get { return _canCreateOrder && _availableProducts != null && _availableProducts.Length > 0; }
            set
            {
                if (_canCreateOrder != value)
                {
                    _canCreateOrder = value;
                    OnPropertyChanged("CanCreateOrder");
                    // Asks WPF to re-query CanExecute so CreateNewRow is enabled or disabled at
                    // once.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool OrderHasProducts
        {
            get
            {
                // Rows with a null Product are not counted here, so only a selected product with
                // Id 0 blocks the result.
                var poVM = _orderProducts.Where(t => t.Product != null && t.Product.Id == 0);
                // True only when there is at least one row and no row has a product with Id 0.
                return _orderProducts != null && _orderProducts.Count > 0 && poVM.Count() <= 0;
            }
        }

        #endregion

        public ObservableCollection<ProductOrderViewModel> OrderProducts 
        {
            get { return _orderProducts; }
            set
            {
                if (_orderProducts != value)
                {
                    _orderProducts = value;
                    OnPropertyChanged("OrderProducts");
                    OnPropertyChanged("SumTotalWithVat");
                    OnPropertyChanged("SumTotal");
                }
            }
        }

        #region ctor's

        public AllProductsOrderViewModel(IDialogService service, Product[] availableProducts)
        {
            _service = service;
            _availableProducts = availableProducts;

            OrderProducts = new ObservableCollection<ProductOrderViewModel>();
            // The handler is attached to the collection assigned just above.
            OrderProducts.CollectionChanged += OrderProducts_CollectionChanged;

            // Row creation starts disabled until a status message arrives.
            CanCreateOrder = false;
            
            Mediator.Register("Lopputulos vaihdettu.", (Action<Status>)(currentStatus =>
            {
                // Each message carrying a Status re-evaluates whether new rows may be created.
                CanCreateOrder = Status.IsOrderOrOffer(currentStatus);
            }));
        }

        private void OrderProducts_CollectionChanged(object sender,System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("SumTotalWithVat");
            OnPropertyChanged("SumTotal");
        }

        /// <summary>
        /// Fires for any property change on any row, so the totals are always re-announced.
        /// </summary>
        private void pm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("SumTotalWithVat");
            OnPropertyChanged("SumTotal");
        }

        protected override void OnDispose()
        {
            CleanUp();
        }

        #endregion

        public override void CleanUp()
        {
            if (OrderProducts != null)
            {
                OrderProducts.CollectionChanged -= OrderProducts_CollectionChanged;
                // Clearing raises CollectionChanged, but the handler is already detached by then.
                OrderProducts.Clear();
            }
            IsAlive = false;
        }

        public void Add()
        {
            // With no available products, Add does nothing.
            if(_availableProducts != null && _availableProducts.Length > 0)
            {
                // The new row gets its own array filled with p.Clone() of each available product,
                // not the shared array. With three products, it holds three clones.
                var newAvailableProducts = new Product[_availableProducts.Length];
                var count = 0;
                foreach (var p in _availableProducts)
                {
                    newAvailableProducts[count] = p.Clone();
                    count++;
                }

                var newRow = new ProductOrderViewModel(_service, newAvailableProducts);
                newRow.PropertyChanged += pm_PropertyChanged;
                OrderProducts.Add(newRow);
            }
        }

        public void Delete(ProductOrderViewModel product)
        {
            // The handler is detached before removal, so the removed row no longer raises total
            // updates.
            product.PropertyChanged -= pm_PropertyChanged;
            OrderProducts.Remove(product);
        }

        /// <summary>
        /// Yhteensä kaikki tuotteet verollisena
        /// </summary>
        public double SumTotalWithVat
        {
            // Recomputed on every read. An empty order gives 0.
            get { return OrderProducts.Sum(poVM => poVM.TotalWithVat); }
        }

        /// <summary>
        /// Yhteensä kaikki tuotteet ilman veroa
        /// </summary>
        public double SumTotal
        {
            get { return OrderProducts.Sum(poVM => poVM.Total); }
        }
    }
}
