/*
 * View model for one product line in an order. It wraps a Product and exposes its fields with
 * change notifications, and offers a list of selectable products grouped by GroupName. Setting the
 * net price or the price with VAT recomputes the other using the product's Vat percentage. Total
 * and TotalWithVat are computed on each read from price, discount percentage and quantity. Delete
 * sends this instance to mediator colleagues so they can remove the line.
 */
using System;
using System.Collections.Generic;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Data;
using System.Windows.Input;
using System.Windows.Data;


namespace ZENTATRO.HitCall.UI.ViewModels
{
    public class ProductOrderViewModel : ViewModelBase
    {
        Product _product = null;
        ListCollectionView _productSelection = null;
        IDialogService _service = null;


        RelayCommand _deleteProduct = null;

        public ListCollectionView ProductSelection
        {
            get
            {
                return _productSelection;
            }
        }

        public Product Product
        {
            get
            {
                return _product;
            }
            set
            {
                // Reference comparison, so assigning the same instance raises no notifications.
                if (_product == value)
                {
                    return;
                }

                _product = value;

                // Every exposed value reads from _product, so a new product invalidates all of
                // them.
                OnPropertyChanged("Product");
                OnPropertyChanged("ProductName");
                OnPropertyChanged("ProductPrice");
                OnPropertyChanged("ProductPriceWithVat");
                OnPropertyChanged("Quantity");
                OnPropertyChanged("Total");
                OnPropertyChanged("TotalWithVat");
                OnPropertyChanged("Vat");
                OnPropertyChanged("Discount");
            }
        }

        public ICommand Delete
        {
            get
            {
                if (_deleteProduct == null)
                {
                    _deleteProduct = new RelayCommand((param) => NotifyDelete());
                }

                return _deleteProduct;
            }
        }

        public String ProductName
        {
            get
            {
                return _product.Name;
            }
        }

        public double ProductPrice
        {
            get
            {
                return _product.Price;
            }
            set
            {
                // Each price setter calls the other, and this equality check ends the exchange
                // once the recomputed value equals the stored one.
                if (_product.Price == value)
                {
                    return;
                }

                _product.Price = value;
                // Vat is a percentage, e.g. 24 gives a factor of 1.24, so a price of 100 gives 124
                // with VAT.
                double vat = 1 + Vat / 100;
                ProductPriceWithVat = _product.Price * vat;

                OnPropertyChanged("ProductPrice");
                OnPropertyChanged("Total");
                OnPropertyChanged("TotalWithVat");
            }
        }

        public double ProductPriceWithVat
        {
            get
            {
                return _product.PriceWithVat;
            }
            set
            {
                if (_product.PriceWithVat == value)
                {
                    return;
                }

                _product.PriceWithVat = value;
                double vat = 1 + Vat / 100;
                // The net price is derived by dividing by the same factor; its setter raises the
                // Total and TotalWithVat notifications.
                ProductPrice = _product.PriceWithVat / vat;

                OnPropertyChanged("ProductPriceWithVat");
            }
        }
        public int Quantity
        {
            get
            {
                return _product.Quantity;
            }
            set
            {
                if (_product.Quantity == value)
                {
                    return;
                }

                _product.Quantity = value;
                OnPropertyChanged("Quantity");
                OnPropertyChanged("Total");
                OnPropertyChanged("TotalWithVat");
            }
        }

        public double Vat
        {
            get
            {
                return _product.Vat;
            }
        }

        public int Discount
        {
            get
            {
                return _product.Discount;
            }
            set
            {
                if (_product.Discount == value)
                {
                    return;
                }

                _product.Discount = value;
                OnPropertyChanged("Discount");
                OnPropertyChanged("Total");
                OnPropertyChanged("TotalWithVat");
            }
        }

        public double Total
        {
            get
            {
                // Discount is cast to double to avoid integer division; a discount of 10 gives
                // 0.9, so price 50 and quantity 3 total 135.
                double discount = 1d - (double)Discount / 100;
                return ProductPrice * discount * Quantity;
            }
        }

        public double TotalWithVat
        {
            get
            {
                double discount = 1d - (double)Discount / 100;
                // Same formula on the price with VAT, e.g. 62 × 0.9 × 3 = 167.4.
                return ProductPriceWithVat * discount * Quantity;
            }
        }
 
        public void NotifyDelete()
        {
            Mediator.NotifyColleagues<ProductOrderViewModel>("Poista tuote tilauksesta", this);
        } 

        public ProductOrderViewModel(IDialogService service, Product[] products)
        {
            _service = service;

            List<Product> productList = new List<Product>();
            foreach (Product p in products)
            {
                // Group column required for grouping products to ListViewGroups
                // Null gives exception
                if (p.GroupName == null)
                    p.GroupName = string.Empty;

                productList.Add(p);
            }

           
            _productSelection = new ListCollectionView(productList);
            // Groups the selection view by each product's GroupName.
            _productSelection.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));

            // Starts with an empty Product so that the exposed properties have a product to read
            // before one is assigned.
            _product = new Product();
        }
    }
}
